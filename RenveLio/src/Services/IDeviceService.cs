using RenveLio.Models.Enums;
using RenveLio.Models.Events;
using RenveLio.Models.Input;
using RenveLio.Models.Output;
using FluentResults;

namespace RenveLio.Services;

/// <summary>
/// Coordinates scanner detection, activation, and integration selection.
/// </summary>
public interface IDeviceService
{
    /// <summary>
    /// Device lookups go by driver type plus device name.
    /// </summary>
    Task<AvailableDevices> GetDevicesAsync();
    Task<Result> RefreshDevicesAsync();
    Task<Result> StartDeviceAsync(DriverType driverType, string deviceName);
    Task<Result> StopDeviceAsync();

    /// <summary>
    /// Raised when the active capture session status changes.
    /// </summary>
    event Action<CaptureStatusEventArgs>? CaptureStatusChanged;

    /// <summary>
    /// Raised when an image has been captured and persisted.
    /// </summary>
    event Action<ImageCapturedEventArgs>? ImageCaptured;
    
    /// <summary>
    /// Returns one string per acquired image, or a failure result; honours cancellation.
    /// </summary>
    Task<Result<IEnumerable<string>>> AcquireImageAsync(DriverType driverType, string deviceName, AcquireImageConfig config, CancellationToken cancellationToken);
}
