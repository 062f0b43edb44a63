namespace RenveLio.Services;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenveLio.Integrations;
using RenveLio.Models.Enums;
using Microsoft.Extensions.Hosting;
using Serilog;

/// This service attempts to periodically send heartbeats to all available producers to let them now that
/// at least one consumer is still running. It's most useful when detecting crashes.
public class HeartbeatBackgroundService : BackgroundService
{
    private readonly ILogger _logger;
    private readonly IEnumerable<IDeviceIntegration> _deviceIntegrations;

    public HeartbeatBackgroundService(IEnumerable<IDeviceIntegration> deviceIntegrations, ILogger logger)
    {
        _deviceIntegrations = deviceIntegrations;
        _logger = logger;
    }

    /// <summary>
    /// Sends a heartbeat to every integration every 5 seconds until shutdown.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            var heartbeatTasks = _deviceIntegrations.Select(integration => integration.HeartbeatAsync());
            try
            {
                // One failing integration does not stop the others, but WhenAll rethrows only the
                // first error, so only that one is logged.
                await Task.WhenAll(heartbeatTasks);
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error during heartbeat");
            }
            // Cancelling during the delay throws OperationCanceledException, which ends the loop
            // and the service.
            await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
        }
    }
}
