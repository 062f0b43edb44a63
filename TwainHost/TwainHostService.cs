/*
 * Turns the in-process TWAIN integration into a gRPC service. Status changes and captured images
 * raised by the integration become CaptureResponse messages queued in one channel, and
 * CaptureStream drains that channel to the caller. Each captured image is written as a PNG file in
 * the temp folder, and only its path travels over the pipe. StartDevice, StopDevice and
 * AcquireImage forward to the integration and turn its FluentResults outcome into a success flag
 * plus error messages.
 */
using System.Threading.Channels;
using FluentResults;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using OpenCvSharp;
using RenveLio.Integrations;
using RenveLio.Models.Enums;
using RenveLio.Models.Input;
using RenveLio.Models.Output;

namespace TwainHost;

/// <summary>
/// PelletecTwain.proto's TwainService over the in-process TWAIN integration. A singleton, so the
/// integration's status changes and images are queued from the first call on, even before the
/// proxy's capture stream is open.
/// </summary>
public class TwainHostService : TwainService.TwainServiceBase
{
    /// <summary>
    /// Captured images as PNG files, which the service reads back by path.
    /// </summary>
    private static readonly string ImageFolder = Path.Combine(Path.GetTempPath(), "TwainHost");

    private readonly TwainIntegration _integration;
    /// <summary>
    /// Unbounded, so TryWrite in the event handlers never drops a message while the writer is open;
    /// messages wait here until a stream reads them.
    /// </summary>
    private readonly Channel<CaptureResponse> _captures = Channel.CreateUnbounded<CaptureResponse>();

    public TwainHostService(TwainIntegration integration)
    {
        // The service read an earlier host's images as they were reported.
        if (Directory.Exists(ImageFolder))
        {
            Directory.Delete(ImageFolder, recursive: true);
        }

        _integration = integration;
        integration.CaptureStatusChanged += (_, e) => _captures.Writer.TryWrite(new CaptureResponse
        {
            StatusResponse = new StatusResponse { State = ToStateType(e.State), DeviceName = e.DeviceName ?? "", Message = e.Message ?? "" }
        });
        // The PNG is written on the thread raising the event, before the message is queued, so the
        // file exists by the time its path is read.
        integration.ImageCaptured += (_, e) => _captures.Writer.TryWrite(new CaptureResponse
        {
            ImageResponse = new ImageResponse { ImagePath = Save(e.Image), DeviceName = e.DeviceInfo.Name }
        });
    }

    public override async Task<DeviceResponse> StartDevice(DeviceInfoRequest request, ServerCallContext context)
        => ToResponse(await _integration.StartDeviceAsync(Device(request.Name)));

    public override async Task<DeviceResponse> StopDevice(Empty request, ServerCallContext context)
        => ToResponse(await _integration.StopDeviceAsync());

    public override async Task<AcquireImageResponse> AcquireImage(AcquireImageRequest request, ServerCallContext context)
    {
        // A request without Config means no duplex.
        var config = new AcquireImageConfig { UseDuplex = request.Config?.IsDuplexEnabled ?? false };
        var result = await _integration.AcquireImageAsync(Device(request.DeviceName), config, context.CancellationToken);
        var response = new AcquireImageResponse { Success = result.IsSuccess, Errors = { Errors(result) } };
        if (result.IsSuccess)
        {
            // Value is read only on success, because FluentResults throws when Value is read from
            // a failed result.
            response.Paths.Add(result.Value);
        }
        return response;
    }

    public override async Task CaptureStream(Empty request, IServerStreamWriter<CaptureResponse> responseStream, ServerCallContext context)
    {
        // Runs until the caller cancels; each message taken here goes to this stream only, so two
        // open streams would each get part of the messages.
        await foreach (var capture in _captures.Reader.ReadAllAsync(context.CancellationToken))
        {
            await responseStream.WriteAsync(capture);
        }
    }

    /// <summary>
    /// Every device named here is treated as a TWAIN device.
    /// </summary>
    private static DeviceInfo Device(string name) => new() { Name = name, DriverType = DriverType.Twain };

    private static DeviceResponse ToResponse(Result result) => new() { Success = result.IsSuccess, Errors = { Errors(result) } };

    private static IEnumerable<ErrorMessage> Errors(IResultBase result) => result.Errors.Select(e => new ErrorMessage { Message = e.Message });

    /// <summary>
    /// Any state other than these three, for example an error state, is reported as Error.
    /// </summary>
    private static CaptureStateType ToStateType(CaptureState state) => state switch
    {
        CaptureState.Ready => CaptureStateType.Ready,
        CaptureState.Capturing => CaptureStateType.Capturing,
        CaptureState.Finished => CaptureStateType.Finished,
        _ => CaptureStateType.Error
    };

    private static string Save(Mat image)
    {
        // The image is the listener's to dispose; only the file goes on to the service.
        using (image)
        {
            Directory.CreateDirectory(ImageFolder);
            // The N format gives 32 hex digits without dashes, so each page gets its own file.
            var path = Path.Combine(ImageFolder, $"{Guid.NewGuid():N}.png");
            image.SaveImage(path);
            return path;
        }
    }
}
