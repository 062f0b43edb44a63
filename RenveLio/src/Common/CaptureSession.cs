/*
 * Runs a patient capture session. It stores each image from the device service with the
 * CaptureInfo given when the session was built, and passes each stored result to a callback.
 * Construction subscribes to the device's image event, StartCapturingAsync starts the device, and
 * DisposeAsync unsubscribes before stopping it. The steps are logged through Serilog.
 */
using RenveLio.Models.Input;
using RenveLio.Models.Output;
using RenveLio.Models.Events;
using Serilog;
using FluentResults;
using RenveLio.Models.Enums;
using RenveLio.Services;

namespace RenveLio.Common;

public class CaptureSession : ICaptureSession, IAsyncDisposable
{
    private readonly IDeviceService _deviceService;
    private readonly IImageService _imageService;
    private readonly ILogger _logger;
    /// <summary>
    /// The same capture info is applied to every image taken during this session.
    /// </summary>
    private readonly CaptureInfo _captureInfo;
    private readonly Action<ImageCaptureResult> _captureHandler;

    public CaptureSession(IDeviceService deviceService, IImageService imageService, ILogger logger, CaptureInfo captureInfo, Action<ImageCaptureResult> captureHandler)
    {
        _deviceService = deviceService;
        _imageService = imageService;
        _captureInfo = captureInfo;
        _captureHandler = captureHandler;
        _logger = logger;
        deviceService.ImageCaptured += DeviceService_ImageCaptured;
    }

    public Task<Result> StartCapturingAsync(DriverType driverType, string deviceName)
    {
        _logger.Information($"Starting capture session for {driverType} {deviceName}");
        return _deviceService.StartDeviceAsync(driverType, deviceName);
    }

    private void DeviceService_ImageCaptured(ImageCapturedEventArgs args)
    {
        // Unlike calibration sessions, these images are not marked as uploaded, so they stay
        // pending until something marks them.
        var addImageResult = _imageService.AddImage(args.Image, args.DeviceInfo, _captureInfo);
        _logger.Information($"Image captured and saved locally with result IsSuccess: {addImageResult.IsSuccess}");

        if (addImageResult.IsSuccess)
        {
            _logger.Information("Invoking callback for captured image with id: " + addImageResult.Value.Id);

            _captureHandler(addImageResult.Value);
        }

        _logger.Debug("Disposing image after capture.");
        // The image is disposed even when AddImage fails, so a failed store drops the frame
        // without calling the handler.
        args.Image.Dispose();
    }

    public async ValueTask DisposeAsync()
    {
        _logger.Debug("Disposing capture session.");
        // Unsubscribing before stopping means images raised while the device shuts down are no
        // longer handled by this session.
        _deviceService.ImageCaptured -= DeviceService_ImageCaptured;
        await _deviceService.StopDeviceAsync();
    }
}
