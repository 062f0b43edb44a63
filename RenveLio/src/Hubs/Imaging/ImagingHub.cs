/*
 * SignalR hub that lets clients list imaging devices, run one-shot scans, clear the image buffer,
 * and start or stop continuous capture. Continuous capture belongs to the capture service, keyed
 * by the caller's connection ID, and that service pushes results back to the client. The hub only
 * forwards calls and turns results into hub responses. On disconnect it runs the stop path so that
 * no session outlives its connection.
 */
using RenveLio.Extensions;
using RenveLio.Models.Enums;
using RenveLio.Models.Input;
using RenveLio.Models.Output;
using RenveLio.Services;
using FluentResults;
using Microsoft.AspNetCore.SignalR;
using Serilog;
using System.Collections.Concurrent;

namespace RenveLio.Hubs.Imaging
{
    /// <summary>
    /// SignalR creates a hub instance per invocation, so per-connection state lives in the capture
    /// service rather than in fields here.
    /// </summary>
    public class ImagingHub : Hub<IImagingClient>
    {
        private readonly IDeviceService _deviceService;
        private readonly IImageService _imageService;
        private readonly ILogger _logger;
        private readonly IImagingHubCaptureService _captureService;

        public ImagingHub(IDeviceService deviceService, IImageService imageService, IImagingHubCaptureService captureService, ILogger logger)
        {
            _deviceService = deviceService;
            _imageService = imageService;
            _captureService = captureService;
            _logger = logger;
        }

        public Task<AvailableDevices> GetDevices()
        {
            return _deviceService.GetDevicesAsync();
        }

        public async Task<IHubResponse> StartCapturing(DriverType driverType, string deviceName, CaptureInfo captureInfo)
        {
            _logger.Information("StartCapturing for connection {connectionId}", Context.ConnectionId);
            // This result covers only session creation, because the service starts capture in the
            // background and only logs start-up failures.
            var result = await _captureService.Start(Context.ConnectionId, driverType, deviceName, captureInfo);
            return result.ToHubResponse();
        }

        public async Task<IHubResponse> AcquireImage(DriverType driverType, string deviceName,
            AcquireImageConfig config)
        {
            // Linked so the scan stops when the client connection drops; SignalR hands a hub
            // method no token of the caller's.
            using var tokenSource = CancellationTokenSource.CreateLinkedTokenSource(Context.ConnectionAborted);
            var result = await _deviceService.AcquireImageAsync(driverType, deviceName, config, tokenSource.Token);

            if (result.IsFailed)
            {
                return result.ToHubResponse();
            }
            // Only the page count goes back to the client; the file paths stay on the server.
            var outputResult = new AcquireImageResult(result.Value.Count());
            return Result.Ok(outputResult).ToHubResponse();
        }

        public IHubResponse ClearImageBuffer()
        {
            // Success is returned unconditionally because ClearBuffer yields no result to check.
            _imageService.ClearBuffer();
            return new SuccessHubResponse();
        }

        public async Task<IHubResponse> StopCapturing()
        {
            _logger.Information("StopCapturing for connection {connectionId}", Context.ConnectionId);
            // Stop ignores a connection with no session, so calling this twice or without a prior
            // start still reports success.
            await _captureService.Stop(Context.ConnectionId);
            return new SuccessHubResponse();
        }

        public override async Task OnDisconnectedAsync(Exception? exception)
        {
            _logger.Information(exception, "Connection {connectionId} disconnected", Context.ConnectionId);
            // Ends any session the connection left running, so a closed tab does not keep a device
            // capturing.
            await StopCapturing();
            await base.OnDisconnectedAsync(exception);
        }
    }
}
