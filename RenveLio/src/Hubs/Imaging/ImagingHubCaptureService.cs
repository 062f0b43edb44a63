/*
 * Keeps one capture session per SignalR connection and sends each session's image results back to
 * the connection that started it. Start replaces any earlier session for the same connection. It
 * builds a regular session when capture info is supplied and a calibration session when it is
 * null. It then launches the capture on a long-running background task whose outcome is only
 * logged. Stop removes and disposes the session. Device status changes go to every connected
 * client, independent of any session.
 */
using RenveLio.Common;
using RenveLio.Integrations;
using RenveLio.Models.Enums;
using RenveLio.Models.Events;
using RenveLio.Models.Input;
using RenveLio.Models.Output;
using RenveLio.Services;
using FluentResults;
using Microsoft.AspNetCore.SignalR;
using Serilog;
using System.Collections.Concurrent;

namespace RenveLio.Hubs.Imaging;

public class ImagingHubCaptureService : IImagingHubCaptureService
{
    private readonly IDeviceService _deviceService;
    private readonly IImageService _imageService;
    private readonly IHubContext<ImagingHub, IImagingClient> _hubContext;
    private readonly ILogger _logger;
    /// <summary>
    /// Keyed by SignalR connection id and holds at most one session per id, so a later Start for
    /// the same id overwrites the entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, ICaptureSession> _connectionSessions = new();

    public ImagingHubCaptureService(IDeviceService deviceService, IImageService imageService, IHubContext<ImagingHub, IImagingClient> hubContext, ILogger logger)
    {
        _deviceService = deviceService;
        _imageService = imageService;
        _hubContext = hubContext;
        _logger = logger;

        // Subscribed once in the constructor, so status events are handled for the service's whole
        // lifetime rather than per session.
        deviceService.CaptureStatusChanged += DeviceService_CaptureStatusChanged;
    }

    public async Task<Result> Start(string connectionId, DriverType driverType, string deviceName, CaptureInfo? captureInfo)
    {
        // The old session is disposed but left in the dictionary; the assignment further down
        // replaces it with the new session.
        if (_connectionSessions.TryGetValue(connectionId, out var existingSession))
        {
            _logger.Information("There was another session for connection {connectionId} that was not stopped. Stopping it now.", connectionId);
            await existingSession.DisposeAsync();
        }

        ICaptureSession session;

        if(captureInfo != null)
        {
            session = new CaptureSession(_deviceService, _imageService, _logger, captureInfo, (result) =>
            {
                _logger.Information("Sending hub message OnImageResult for image Id: " + result.Id + " to client " + connectionId);
                // The callback captures connectionId, so each session's results reach only the
                // client that started it.
                _hubContext.Clients.Client(connectionId).OnImageResult(result);
            });
        }
        else
        {
            //Calibration Session
            session = new CalibrationCaptureSession(_deviceService, _imageService, (result) =>
            {
                _logger.Information("Calibration Session Sending hub message OnImageResult for image Id: " + result.Id + " to client " + connectionId);
                _hubContext.Clients.Client(connectionId).OnImageResult(result);
            });
        }
      
        _connectionSessions[connectionId] = session;
        _logger.Information("Starting new capture session for {connectionId} using {driverType} {deviceName}", connectionId, driverType, deviceName);

        // Capture is not awaited, so Start returns Ok as soon as the session is launched, and a
        // later start failure only reaches the log. Unwrap turns the Task<Task<Result>> into the
        // inner capture task, so the continuation sees the capture's own result rather than just
        // the launch.
        Task.Factory.StartNew(() => session.StartCapturingAsync(driverType, deviceName), TaskCreationOptions.LongRunning)
            .Unwrap().ContinueWith(task =>
        {
            if (task.IsFaulted)
            {
                _logger.Error(task.Exception, "Exception occurred starting capture session for {connectionId}", connectionId);
                return;
            }

            if (task.IsCanceled)
            {
                _logger.Warning("Capture session for {connectionId} was canceled", connectionId);
                return;
            }

            // Result is read only after the faulted and canceled checks, because reading it on a
            // faulted or canceled task would throw.
            if (task.Result.IsFailed)
            {
                _logger.Warning("Capture session for {connectionId} failed to start: {errors}", connectionId, string.Join(" ", task.Result.Errors.Select(e => e.Message)));
                return;
            }

            _logger.Information("Capture session for {connectionId} started successfully", connectionId);
        });

        return Result.Ok();
    }

    public async Task Stop(string connectionId)
    {
        // TryRemove makes a Stop with no session, or a repeated Stop for the same id, do nothing.
        if (_connectionSessions.TryRemove(connectionId, out ICaptureSession session))
        {
            _logger.Information("Stopping capture session for connection {connectionId}", connectionId);
            await session.DisposeAsync();
        }
    }

    private async void DeviceService_CaptureStatusChanged(CaptureStatusEventArgs statusEventArgs)
    {

        _logger.Information($"Capture status changed: {statusEventArgs.State}");
        // Sent to every connected client, not only to connections that own a session.
        await _hubContext.Clients.All.OnCaptureStatus(statusEventArgs);
    }
}
