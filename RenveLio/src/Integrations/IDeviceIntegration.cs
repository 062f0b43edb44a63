using RenveLio.Models.Enums;
using RenveLio.Models.Events;
using RenveLio.Models.Output;
using FluentResults;

namespace RenveLio.Integrations;

/// <summary>
/// Encapsulates scanner/camera detection, capture orchestration, and state for a specific acquisition source.
/// </summary>
/// <remarks>
/// Drivers are responsible for driver-specific setup, device enumeration, and orchestrating the capture flow.
/// They raise <see cref="ImageCaptured"/> after an image has been fully persisted.
/// </remarks>
public interface IDeviceIntegration
{
    /// <summary>
    /// Indicates whether the driver is currently in a capture workflow.
    /// </summary>
    bool IsCapturing { get; }

    /// <summary>
    /// The driver type handled by this integration.
    /// </summary>
    DriverType DriverType { get; }

    /// <summary>
    /// Gets the available devices for this driver.
    /// </summary>
    /// <returns>The available <see cref="DeviceInfo"/> instances, or an empty list if none are detected.</returns>
    Task<IEnumerable<DeviceInfo>> GetDevicesAsync();

    /// <summary>
    /// Refreshes the list of available devices for this source.
    /// </summary>
    /// <returns>A result indicating success or failure. On success, continue to call <see cref="GetDevicesAsync"/>.</returns>
    Task<Result> RefreshDevicesAsync();

    /// <summary>
    /// Initializes and starts the capture session for the given device.
    /// </summary>
    /// <param name="deviceInfo">The device to start capture for.</param>
    Task<Result> StartDeviceAsync(DeviceInfo deviceInfo);

    /// <summary>
    /// Stops the current capture session, in any state.
    /// </summary>
    Task<Result> StopDeviceAsync();

    /// <summary>
    /// Raised when the capture/driver state changes.
    /// Implementations should only raise this when the state actually changes.
    /// </summary>
    event EventHandler<CaptureStatusEventArgs>? CaptureStatusChanged;

    /// <summary>
    /// Raised when an image has been fully captured, post-processed, and persisted.
    /// The <see cref="ImageCapturedEventArgs"/> contains the persisted image metadata.
    /// </summary>
    event EventHandler<ImageCapturedEventArgs>? ImageCaptured;

    /// <summary>
    /// Called when the device is being monitored, to keep the connection alive.
    /// </summary>
    public Task HeartbeatAsync();
}
