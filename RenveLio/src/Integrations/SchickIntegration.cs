/*
 * Connects the app to an intraoral sensor service through a modality client and a filters client,
 * turning the service's acquisition status into CaptureStatusChanged and ImageCaptured events.
 * StartDeviceAsync checks the service, frees a busy device by deleting earlier sessions that carry
 * this class's client name, opens one acquisition session and subscribes
 * OnAcquisitionStatusChanged to its status. That callback drives the capture loop: it maps states
 * to capture events, fetches each new image through LoadImageAsync and re-arms acquisition through
 * Capture once a shot finishes. StopDeviceAsync tears down the subscription and session and clears
 * _currentSession and _selectedDevice, and the callback checks these shared fields to detect a
 * stop. LoadImageAsync picks a filtered or raw image from the sensor family stored at start and
 * the current settings.
 */
using System.Text.Json;
using RenveLio.Models.Enums;
using RenveLio.Models.Events;
using RenveLio.Models.Output;
using RenveLio.Services;
using RenveLio.ValueObjects;
using DSIO.Api.Sdk.Client;
using DSIO.Api.Sdk.Client.V1;
using DSIO.Filters.Api.Sdk.Types.V1;
using FluentResults;
using OpenCvSharp;
using Serilog;
using DeviceInfo = DSIO.Api.Sdk.Client.V1.DeviceInfo;

namespace RenveLio.Integrations;

/// <summary>
/// Keeps at most one live session, so starting a different device ends the current one first.
/// </summary>
public class SchickIntegration : IDeviceIntegration, IAsyncDisposable
{
    public DriverType DriverType { get; } = DriverType.Schick;
    public event EventHandler<CaptureStatusEventArgs>? CaptureStatusChanged;
    public event EventHandler<ImageCapturedEventArgs>? ImageCaptured;

    /// <summary>
    /// Set true only after the session and subscription both succeed, and set false in
    /// StopDeviceAsync when a session existed.
    /// </summary>
    public bool IsCapturing { get; private set; }

    private AcquisitionSession? _currentSession;
    private ISubscription? _acquisitionSubscription;
    private Models.Output.DeviceInfo? _selectedDevice;
    /// <summary>
    /// While true, a Finished status does not call Capture again. Stopping sets it, and so does
    /// fetching a new image; starting a session clears it, and so does a completed fetch whose
    /// follow-up status is not Finished.
    /// </summary>
    private bool _disableAutoAcquire = false;
    private SchickSettings? _schickSettings;
    /// <summary>
    /// Taken from the sensor in StartDeviceAsync and read by LoadImageAsync to choose a filter.
    /// While it is null, the raw-image branch is used.
    /// </summary>
    private string? _sensorFamily = null;
    private readonly ISchickModalityClient _modalityClient;
    private readonly ISchickFiltersClient _filtersClient;
    private readonly ISettingsService _settingsService;
    private readonly ILogger _logger;

    public SchickIntegration(
        ISchickModalityClient modalityClient,
        ISchickFiltersClient filtersClient,
        ISettingsService settingsService,
        ILogger logger)
    {
        _modalityClient = modalityClient;
        _filtersClient = filtersClient;
        _settingsService = settingsService;
        _logger = logger;
        // Settings are read once here, and the SettingsChanged handler reloads them so that later
        // filter choices use current values.
        _schickSettings = settingsService.GetSchickSettings();
        settingsService.SettingsChanged += SettingsService_SettingsChanged;
    }

    public async Task<IEnumerable<Models.Output.DeviceInfo>> GetDevicesAsync()
    {
        // When the integration is disabled, an empty list is returned without contacting the
        // service.
        if (!_schickSettings.Enabled)
        {
            return Enumerable.Empty<Models.Output.DeviceInfo>();
        }

        var isAvailable = await EnsureConnectionAsync();
        // An unreachable service gives an empty list rather than an error. EnsureConnectionAsync
        // has already logged the cause.
        if (isAvailable.IsFailed)
        {
            return Enumerable.Empty<Models.Output.DeviceInfo>();
        }

        _logger.Information("Schick service is available. Getting Devices...");

        var devices = new List<Models.Output.DeviceInfo>();
        // Devices are added one at a time, so an exception partway through returns the ones
        // already added and only logs a warning.
        try
        {
            var sirona = await _modalityClient.GetAllDevices();
            foreach (var s in sirona)
            {
                devices.Add(new Models.Output.DeviceInfo()
                {
                    Name = s.Name,
                    DriverType = DriverType.Schick,
                    DeviceId = s.DeviceId
                });
            }

            _logger.Information("Schick devices fetched.");
        }
        catch (Exception e)
        {
            _logger.Warning(e, "Failed to get Schick devices.");
        }

        return devices;
    }

    private void SettingsService_SettingsChanged(object? sender, DriverType? driverType)
    {
        // Ignores changes for other drivers. A null driverType never equals this non-null
        // DriverType, so it also returns early.
        if (driverType != DriverType)
        {
            return;
        }

        _schickSettings = _settingsService.GetSchickSettings();
    }

    public Task<Result> RefreshDevicesAsync()
    {
        // Does nothing, because GetDevicesAsync asks the service for a fresh list on every call.
        return Task.FromResult(Result.Ok());
    }

    public async Task<Result> StartDeviceAsync(Models.Output.DeviceInfo deviceInfo)
    {
        // if we already have a session for this device, no need to start a new one.
        if (_currentSession?.DeviceId == deviceInfo.DeviceId)
        {
            // For the device already in session, acquisition is re-enabled on the open session
            // instead of opening another.
            return await Capture();
        }

        // Ends any session for another device, so only one session exists. When nothing is open
        // this only clears the subscription and returns Ok.
        await StopDeviceAsync();

        // check connection
        var isAvailable = await EnsureConnectionAsync();
        if (isAvailable.IsFailed)
        {
            return isAvailable;
        }

        var deviceId = deviceInfo.DeviceId;

        // This client name must match the string compared in the cleanup loop below, so that
        // sessions opened here can be recognised and deleted later.
        var sessionInfo = new AcquisitionSessionInfo
        {
            DeviceId = deviceId,
            ClientName = "Pelletec Imaging Service"
        };

        try
        {
            var device = await _modalityClient.GetDevice(deviceId);

            // A device that is not Available may be held by an earlier session from this client.
            // Every listed session with the matching client name is deleted, even sessions for
            // other devices, and the status is read once more.
            if (device.Status != DeviceStatus.Available)
            {
                _logger.Information(
                    "Device {deviceName} ({deviceId}) is currently unavailable with status {status}. Attempting to end sessions created by Pelletec.",
                    device.Name, device.DeviceId, device.Status);

                var sessions = await _modalityClient.GetAcquisitionSessions();
                foreach (var session in sessions)
                {
                    _logger.Information(
                        "Existing Session from client {clientName} with session ID {sessionId} which was created on {createdOn}",
                        session.ClientName, session.SessionId, session.CreatedOn);

                    if (session.ClientName == "Pelletec Imaging Service")
                    {
                        await _modalityClient.DeleteAcquisitionSession(session.SessionId);

                        _logger.Information(
                            "Killed session {sessionId}",
                            session.SessionId);
                    }
                }

                device = await _modalityClient.GetDevice(deviceId);
                if (device.Status != DeviceStatus.Available)
                {
                    // If the device is still not Available after cleanup, the start fails and
                    // reports the status it read.
                    return Result.Fail($"Device {deviceInfo.Name} is not available. Status is {device.Status}");
                }
            }

            var sensor = await _modalityClient.GetSensor(device.DeviceId);
            if (sensor == null)
            {
                _logger.Error("Failed to get sensor for device " + device.Name);
                return Result.Fail("No sensor detected. Please ensure it is connected and try again.");
            }

            _logger.Information("Sensor Family: {family}", sensor.Family);
            // The family is kept so that LoadImageAsync can choose the matching filter for images
            // from this session.
            _sensorFamily = sensor.Family;
        }
        catch (Exception e)
        {
            // Any failure in the device, cleanup or sensor calls ends the start here with a
            // generic message, before a session is created.
            _logger.Error(e, "Failed to get device: " + deviceInfo.Name);
            return Result.Fail("Failed to get device information. Please try again.");
        }

        try
        {
            _currentSession = await _modalityClient.CreateAcquisitionSession(sessionInfo);
        }
        catch (Exception e)
        {
            _logger.Error(e, "Failed to create session");
            return Result.Fail("Failed to create session: " + e.Message);
        }

        // Cleared so that Finished statuses from the new session re-arm acquisition.
        _disableAutoAcquire = false;

        _selectedDevice = deviceInfo;

        _logger.Information("Schick session started with ID {sessionId}", _currentSession.SessionId);

        try
        {
            // The status callback runs OnAcquisitionStatusChanged. The error handler attached here
            // is detached again in StopDeviceAsync before Stop.
            _acquisitionSubscription =
                await _modalityClient.SubscribeToAcquisitionStatus(_currentSession.SessionId,
                    OnAcquisitionStatusChanged, 1000);
            _acquisitionSubscription.OnError += AcquisitionSubscription_OnError;
            _acquisitionSubscription.Start();
        }
        catch (Exception e)
        {
            _logger.Error(e, "Failed to subscribe to acquisition status");
            // The session and device fields are already set at this point, so StopDeviceAsync
            // deletes the new session and raises Finished for this device.
            await StopDeviceAsync();
            return Result.Fail("Failed to subscribe to acquisition status. Please try again.");
        }

        IsCapturing = true;
        return Result.Ok();
    }

    /// <summary>
    /// Re-enables acquisition on the current session and expects _currentSession to be set. On
    /// failure it stops the device, which ends the session.
    /// </summary>
    private async Task<Result> Capture()
    {
        try
        {
            await _modalityClient.UpdateAcquisitionInfo(_currentSession.SessionId,
                new AcquisitionInfo { Enable = true });
            return Result.Ok();
        }
        catch (Exception e)
        {
            _logger.Error(e, "Failed to update acquisition info");
            await StopDeviceAsync();
            return Result.Fail("Failed to notify update acquisition information. Please try again.");
        }
    }

    /// <summary>
    /// Reports a lost connection to listeners as an Error state, then stops the device.
    /// </summary>
    private async void AcquisitionSubscription_OnError(Exception e)
    {
        _logger.Error(e, "Acquisition subscription error");
        CaptureStatusChanged?.Invoke(this,
            new CaptureStatusEventArgs(DriverType, _selectedDevice.Name, CaptureState.Error,
                "Connection to the Sirona Intraoral Sensor Service has been lost. Please ensure it is running and try again."));
        await StopDeviceAsync();
    }

    private void OnAcquisitionStatusChanged(AcquisitionStatus status)
    {
        _logger.Information("Acquisition status changed to {state}", status.State);

        // A null selected device means StopDeviceAsync has already cleared the fields, so late
        // status pushes are ignored.
        if (_selectedDevice == null)
        {
            _logger.Information("Stop was called in the middle of a capture.");
            return;
        }

        if (status.State == AcquisitionStatus.AcquisitionState.NewImage)
        {
            _logger.Information("New image received with ID {imageId}", status.LastImageId);

            if (_currentSession == null)
            {
                _logger.Error("Received NewImage state, but we do not have a valid current session");
                CaptureStatusChanged?.Invoke(this,
                    new CaptureStatusEventArgs(DriverType, _selectedDevice.Name, CaptureState.Error,
                        "An error occurred while capturing image. Please try again."));
                return;
            }

            // Blocks the Finished branch below from re-arming while the image is still being
            // fetched.
            _disableAutoAcquire = true;

            // The image is fetched off the subscription callback so a slow download or filter call
            // does not hold up later status pushes. Its failures are reported through
            // CaptureStatusChanged, not thrown. Session and device are taken now, because a stop
            // meanwhile clears the fields.
            var session = _currentSession;
            var device = _selectedDevice;
            _ = Task.Run(async () =>
            {
                try
                {
                    var image = await LoadImageAsync(session.SessionId, status.LastImageId);
                    ImageCaptured?.Invoke(this, new ImageCapturedEventArgs(device, image));

                    // A Finished push that arrives during the fetch is ignored because the flag is
                    // set, so the status is read again here. If it is Finished, Capture is called
                    // directly and the flag stays true. Otherwise the flag is cleared so that a
                    // later Finished push re-arms acquisition.
                    var newStatus = await _modalityClient.GetAcquisitionStatus(session.SessionId);
                    if (newStatus is { State: AcquisitionStatus.AcquisitionState.Finished })
                    {
                        _ = Capture().ContinueWith(task =>
                        {
                            _logger.Debug(
                                $"AcquisitionStatus: {newStatus} => Finished updating AcquisitionInfo Task Result: {task.Result}");
                        });
                        return;
                    }

                    _disableAutoAcquire = false;
                }
                catch (Exception e)
                {
                    // The flag is not reset on this path, so a later Finished push does not call
                    // Capture.
                    CaptureStatusChanged?.Invoke(this,
                        new CaptureStatusEventArgs(DriverType, device.Name, CaptureState.Error,
                            "An error occurred while retrieving the newly captured image. Please try again."));
                    _logger.Error(e, "Failed to get image media");
                }
            });
            return;
        }

        // Setup and Ready both map to Ready, meaning the sensor can take an exposure.
        if (status.State is AcquisitionStatus.AcquisitionState.Ready or AcquisitionStatus.AcquisitionState.Setup)
        {
            CaptureStatusChanged?.Invoke(this,
                new CaptureStatusEventArgs(DriverType, _selectedDevice.Name, CaptureState.Ready));
            return;
        }

        if (status.State == AcquisitionStatus.AcquisitionState.Finished)
        {
            // don't want to trigger Capture if the user pressed stop
            if (!_disableAutoAcquire)
            {
                // Not awaited, so the status callback is not blocked. The continuation logs the
                // Result that Capture returned, which already covers its own failures.
                _ = Capture().ContinueWith(task =>
                {
                    _logger.Debug(
                        $"AcquisitionStatus: {status.State} => Finished updating AcquisitionInfo Task Result: {task.Result}");
                });
            }
            return;
        }

        // All three waiting or integrating states appear to listeners as Capturing.
        if (status.State is AcquisitionStatus.AcquisitionState.WaitingForX or AcquisitionStatus.AcquisitionState.WaitingForSensor
            or AcquisitionStatus.AcquisitionState.Integrating)
        {
            CaptureStatusChanged?.Invoke(this,
                new CaptureStatusEventArgs(DriverType, _selectedDevice.Name, CaptureState.Capturing));
            return;
        }
        
        // Idle reports an Error with no message. There is no return here, but none of the later
        // checks match Idle, so nothing more happens.
        if (status.State == AcquisitionStatus.AcquisitionState.Idle)
        {
            CaptureStatusChanged?.Invoke(this,
                new CaptureStatusEventArgs(DriverType, _selectedDevice.Name, CaptureState.Error));
        }

        // Storage, NoSensor and NoHardware each report an Error with a reason and then stop the
        // device without awaiting the call. Any state not handled here is only logged.
        if (status.State == AcquisitionStatus.AcquisitionState.Storage)
        {
            CaptureStatusChanged?.Invoke(this,
                new CaptureStatusEventArgs(DriverType, _selectedDevice.Name, CaptureState.Error,
                    _selectedDevice.Name + " reported no storage available."));
            _ = StopDeviceAsync().ContinueWith(task =>
            {
                _logger.Debug(
                    $"AcquisitionStatus: {status.State} => Stopped Device Task Result: {task.Result}");
            });
            return;
        }
        
        if (status.State == AcquisitionStatus.AcquisitionState.NoSensor)
        {
            CaptureStatusChanged?.Invoke(this,
                new CaptureStatusEventArgs(DriverType, _selectedDevice.Name, CaptureState.Error,
                    _selectedDevice.Name + " reported no sensor. Please ensure it is connected properly."));
            _ = StopDeviceAsync().ContinueWith(task =>
            {
                _logger.Debug(
                    $"AcquisitionStatus: {status.State} => Stopped Device Task Result: {task.Result}");
            });
            return;
        }

        if (status.State == AcquisitionStatus.AcquisitionState.NoHardware)
        {
            CaptureStatusChanged?.Invoke(this,
                new CaptureStatusEventArgs(DriverType, _selectedDevice.Name, CaptureState.Error,
                    _selectedDevice.Name + " reported no hardware."));
            _ = StopDeviceAsync().ContinueWith(task =>
            {
                _logger.Debug(
                    $"AcquisitionStatus: {status.State} => Stopped Device Task Result: {task.Result}");
            });
        }
    }

    /// <summary>
    /// Can be called repeatedly. The subscription is cleared first and the flag is set so that late
    /// Finished pushes do not re-arm. With no session it returns Ok without raising an event. Every
    /// path returns Ok.
    /// </summary>
    public async Task<Result> StopDeviceAsync()
    {
        // attempt to clean up any subscription
        if (_acquisitionSubscription != null)
        {
            _acquisitionSubscription.OnError -= AcquisitionSubscription_OnError;
            _acquisitionSubscription.Stop();
            _acquisitionSubscription = null;
        }

        _disableAutoAcquire = true;
        
        if (_currentSession == null)
        {
            return Result.Ok();
        }

        // The id and name are copied before the fields are cleared. Clearing happens before the
        // awaited delete, so the callback and other callers already see the device as stopped.
        var sessionId = _currentSession.SessionId;
        var name = _selectedDevice.Name;
        IsCapturing = false;
        _currentSession = null;
        _selectedDevice = null;
        CaptureStatusChanged?.Invoke(this,
            new CaptureStatusEventArgs(DriverType, name, CaptureState.Finished));

        try
        {
            _logger.Information("Ending Schick session with ID {sessionId}", sessionId);
            // Listeners get Finished before this call, and a failed delete is only logged.
            await _modalityClient.DeleteAcquisitionSession(sessionId);
        }
        catch (Exception e)
        {
            _logger.Error(e, "Failed to delete session {sessionId}", sessionId);
        }

        return Result.Ok();
    }

    /// <summary>
    /// Stops any open session, and logs any exception instead of letting it escape disposal.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            _logger.Information("Disposing SchickIntegration...");
            await StopDeviceAsync();
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Exception occurred while disposing of SchickIntegration");
        }
    }

    /// <summary>
    /// Each known family uses its filter only when its own setting is enabled. For example,
    /// "Velocity" with AEFilterEnabled true creates a filter resource and calls AeFilter. With that
    /// setting false, with settings null or with an unknown or null family, the raw media is
    /// fetched instead.
    /// </summary>
    private async Task<Mat> LoadImageAsync(string sessionId, string imageId)
    {
        Stream stream;
        switch (_sensorFamily)
        {
            case "Supreme" when _schickSettings?.SupremeFilterEnabled is true:
            {
                _logger.Information("Fetching filtered image for sensor family {family}", _sensorFamily);

                var filteredImageResourceId = await CreateFilteredImageResource(sessionId, imageId);
                stream = await _filtersClient.SupremeFilter(filteredImageResourceId, _schickSettings.SupremeFilterSettings);
                break;
            }
            case "Velocity" when _schickSettings?.AEFilterEnabled is true:
            {
                _logger.Information("Fetching filtered image for sensor family {family}", _sensorFamily);

                var filteredImageResourceId = await CreateFilteredImageResource(sessionId, imageId);
                stream = await _filtersClient.AeFilter(filteredImageResourceId, _schickSettings.AEFilterSettings);
                break;
            }
            case "Select" when _schickSettings?.SelectFilterEnabled is true:
            {
                _logger.Information("Fetching filtered image for sensor family {family}", _sensorFamily);

                var filteredImageResourceId = await CreateFilteredImageResource(sessionId, imageId);
                stream = await _filtersClient.SelectFilter(filteredImageResourceId, _schickSettings.SelectFilterSettings);
                break;
            }
            default:
                _logger.Information("Fetching unfiltered image for sensor family {family}", _sensorFamily);
                stream = await _modalityClient.GetImageMedia(sessionId, imageId);
                break;
        }


        using (stream)
        {
            // Decodes the downloaded image with ImreadModes.Unchanged, so its bit depth and
            // channels are kept. The stream is disposed once decoding returns.
            return Mat.FromStream(stream, ImreadModes.Unchanged);
        }
    }


    /// <summary>
    /// Registers the session's image with the filters service. The filter calls in LoadImageAsync
    /// take the returned resource id.
    /// </summary>
    private async Task<string> CreateFilteredImageResource(string sessionId, string imageId)
    {
        _logger.Information("Creating filtered image resource for session {sessionId} with image ID of {imageId}",
            sessionId, imageId);
        var imageResource = await _filtersClient.CreateImage(new ModalitySession()
        {
            SessionId = sessionId,
            ImageId = imageId
        });
        _logger.Information("Created image resource with ID of {imageId}", imageResource.Id);
        return imageResource.Id;
    }
    
    private async Task<Result> EnsureConnectionAsync()
    {
        var isAvailable = false;
        try
        {
            // A thrown exception is treated the same as a false answer: it is logged and the
            // method reports the service as unavailable.
            isAvailable = await _modalityClient.IsServiceAvailable();
        }
        catch (Exception e)
        {
            _logger.Error(e, "Exception occurred while connecting to Sirona Intraoral Sensor Service.");
        }

        if (isAvailable) return Result.Ok();

        _logger.Information("Schick service is not available.");
        return Result.Fail(
            "Cannot connect to Sirona Intraoral Sensor Service. Please ensure it is running and try again.");
    }
    
    /// <summary>
    /// Does nothing, because this integration's connection state is checked in
    /// EnsureConnectionAsync instead.
    /// </summary>
    public Task HeartbeatAsync()
    {
        return Task.CompletedTask;
    }
}
