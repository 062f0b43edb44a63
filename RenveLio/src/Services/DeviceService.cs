/*
 * Routes device requests to the integration whose DriverType matches, and keeps one integration
 * selected for capturing. StartDeviceAsync chooses the selected integration, stopping a different
 * previous one first, and StopDeviceAsync clears the choice. Capture events from every integration
 * are received, but they are passed on only when they come from the selected one. Device listing
 * and refresh fan out to all integrations at once, while AcquireImageAsync scans through a
 * matching integration without changing the selection.
 */
namespace RenveLio.Services;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FluentResults;
using RenveLio.Integrations;
using RenveLio.Models.Enums;
using Models.Input;
using Models.Events;
using Models.Output;
using Serilog;

public class DeviceService : IDeviceService
{
    /// <summary>
    /// Integrations are looked up by DriverType; when several share a DriverType, only the first is
    /// ever used.
    /// </summary>
    private readonly IEnumerable<IDeviceIntegration> _imageDevices;
    private readonly ILogger _logger;
    /// <summary>
    /// The integration last started; null until StartDeviceAsync runs and again after
    /// StopDeviceAsync. Event forwarding depends on it.
    /// </summary>
    private IDeviceIntegration? _selectedDeviceIntegration;
    public event Action<CaptureStatusEventArgs>? CaptureStatusChanged;
    public event Action<ImageCapturedEventArgs>? ImageCaptured;

    public DeviceService(IEnumerable<IDeviceIntegration> imageDevices, ILogger logger)
    {
        _imageDevices = imageDevices;
        _logger = logger;

        // wire up events for each device as they are sent one at a time
        foreach (var device in _imageDevices)
        {
            // Subscribing once here, for the service's lifetime, means events from integrations
            // that are not selected still arrive and are filtered by the handlers below.
            device.CaptureStatusChanged += Device_CaptureStatusChanged;
            device.ImageCaptured += Device_ImageCaptured;
        }
    }

    public async Task<AvailableDevices> GetDevicesAsync()
    {
        var tasks = _imageDevices.Select(device => device.GetDevicesAsync());
        // All integrations are queried concurrently; if any of them throws, WhenAll throws and no
        // list is returned.
        var allDevices = await Task.WhenAll(tasks);

        return new AvailableDevices(allDevices.SelectMany(deviceInfo => deviceInfo).ToList());
    }

    public Task<Result> RefreshDevicesAsync()
    {
        _logger.Information("Refreshing devices.");
        // Refresh runs on a background thread and the method returns Ok at once, so callers are
        // not told when refresh ends or whether it failed. Exceptions in this async void body are
        // not observed by the caller, so they are logged here.
        var refreshThread = new Thread(async void () =>
        {
            try
            {
                var tasks = _imageDevices.Select(device => device.RefreshDevicesAsync());
                await Task.WhenAll(tasks);
                _logger.Information("Devices refreshed.");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to refresh devices.");
            }
        })
        {
            // A background thread does not keep the process alive, so a refresh still running at
            // shutdown is abandoned.
            IsBackground = true
        };

        refreshThread.Start();

        return Task.FromResult(Result.Ok());
    }

    public async Task<Result> StartDeviceAsync(DriverType driverType, string deviceName)
    {
        var deviceIntegration = _imageDevices.FirstOrDefault(device => device.DriverType == driverType);
        if (deviceIntegration == null)
        {
            return Result.Fail($"{driverType} is not supported.");
        }

        var devices = await deviceIntegration.GetDevicesAsync();
        // Device names are compared exactly, including case, against the integration's current
        // list.
        var deviceInfo = devices.FirstOrDefault(device => device.Name == deviceName);
        if (deviceInfo == null)
        {
            return Result.Fail($"{deviceName} could not be found. Try refreshing devices.");
        }

        // some device integrations require all in progress captures to be stopped
        if (_selectedDeviceIntegration != null &&
            _selectedDeviceIntegration != deviceIntegration)
        {
            // A different integration that is mid-capture blocks the switch. An idle one is
            // stopped first, and when that stop fails the failure is returned and the selection is
            // left unchanged.
            if (_selectedDeviceIntegration.IsCapturing)
            {
                return Result.Fail("Another capture session for a different device is in progress. " +
                                   "Please wait until it finishes, or close out any open device UI and try again.");
            }

            var resultFromEndSession = await _selectedDeviceIntegration.StopDeviceAsync();
            if (resultFromEndSession.IsFailed)
            {
                _logger.Information("Failed to end session from another device integration.");
                return resultFromEndSession;
            }
        }

        // The selection is made before the start below, so it stays even when that start fails,
        // and StopDeviceAsync will still reach this integration.
        _selectedDeviceIntegration = deviceIntegration;

        return await deviceIntegration.StartDeviceAsync(deviceInfo);
    }

    public async Task<Result> StopDeviceAsync()
    {
        if (_selectedDeviceIntegration == null)
        {
            // nothing to do
            return Result.Ok();
        }

        var stopDeviceResult = await _selectedDeviceIntegration.StopDeviceAsync();
        // The selection is cleared even when the stop fails, so later events from this integration
        // are no longer forwarded.
        _selectedDeviceIntegration = null;
        return stopDeviceResult;
    }

    private void Device_ImageCaptured(object? sender, ImageCapturedEventArgs args)
    {
        // The sender is compared by reference, so events whose sender is not the selected
        // integration are dropped.
        if (sender == _selectedDeviceIntegration)
        {
            ImageCaptured?.Invoke(args);
        }
    }

    private void Device_CaptureStatusChanged(object? sender, CaptureStatusEventArgs args)
    {
        if (sender == _selectedDeviceIntegration)
        {
            CaptureStatusChanged?.Invoke(args);
        }
    }
    
    public async Task<Result<IEnumerable<string>>> AcquireImageAsync(DriverType driverType, string deviceName, AcquireImageConfig config, CancellationToken cancellationToken)
    {
        var deviceIntegration = _imageDevices.FirstOrDefault(device => device.DriverType == driverType);
        if (deviceIntegration == null)
        {
            return Result.Fail<IEnumerable<string>>($"{driverType} is not supported.");
        }

        // The capability check comes before the device lookup, so an integration that cannot scan
        // fails without listing its devices.
        if (deviceIntegration is not IDeviceScanner scanner)
        {
            return Result.Fail<IEnumerable<string>>($"{driverType} does not support scanning.");
        }

        var devices = await deviceIntegration.GetDevicesAsync();
        var deviceInfo = devices.FirstOrDefault(deviceInfo => deviceInfo.Name == deviceName);
        if (deviceInfo == null)
        {
            return Result.Fail<IEnumerable<string>>($"{deviceName} could not be found. Try refreshing devices.");
        }

        // Only this integration's own capture state is checked; the selection is neither consulted
        // nor changed, so a scan can run beside a capture on another integration.
        if (deviceIntegration.IsCapturing)
        {
            return Result.Fail<IEnumerable<string>>("Another capture session for this device is in progress. " +
                                                    "Please wait until it finishes, or close out any open device UI and try again.");
        }

        return await scanner.AcquireImageAsync(deviceInfo, config, cancellationToken);
    }
}
