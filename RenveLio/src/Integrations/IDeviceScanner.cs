/*
 * Declares asynchronous, cancellable image acquisition from one device, returning a list of
 * strings on success.
 */
using RenveLio.Models.Input;
using RenveLio.Models.Output;
using FluentResults;

namespace RenveLio.Integrations;

public interface IDeviceScanner
{
    Task<Result<IEnumerable<string>>> AcquireImageAsync(DeviceInfo deviceInfo, AcquireImageConfig config, CancellationToken cancellationToken);
}
