/*
 * Ties the device service to the host's lifetime: StartedAsync starts a device refresh once the
 * host has started, and StoppingAsync stops the selected device when shutdown begins. The other
 * lifecycle steps do nothing.
 */
namespace RenveLio.Services;

using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;

public class HostedLifecycleService : IHostedLifecycleService
{
    private readonly IDeviceService _deviceService;

    public HostedLifecycleService(IDeviceService deviceService)
    {
        _deviceService = deviceService;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    public Task StartedAsync(CancellationToken cancellationToken)
    {
        // Returns at once, since RefreshDevicesAsync only starts a background refresh.
        return _deviceService.RefreshDevicesAsync();
    }

    public Task StartingAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    public Task StoppedAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    public Task StoppingAsync(CancellationToken cancellationToken)
    {
        return _deviceService.StopDeviceAsync();
    }
}
