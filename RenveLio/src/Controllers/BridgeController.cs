/*
 * Exposes two HTTP endpoints for bridge plugins: one lists every plugin the injected loader
 * reports, and one hands a request's patient info to a single plugin chosen by id. Both endpoints
 * go through IBridgePluginLoader, and the controller holds no state beyond the loader and its
 * logger. The launch endpoint answers with small anonymous JSON objects that carry either an error
 * or a message, and usually the plugin name.
 */
using RenveLio.Models.Input;
using RenveLio.Models.Output;
using RenveLio.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace RenveLio.Controllers;

[Route(RouteConstants.BRIDGE_ROOT)]
[ApiController]
public class BridgeController : Controller
{
    private readonly IBridgePluginLoader _bridgePluginLoader;
    private readonly ILogger<BridgeController> _logger;

    public BridgeController(IBridgePluginLoader bridgePluginLoader, ILogger<BridgeController> logger)
    {
        _bridgePluginLoader = bridgePluginLoader;
        _logger = logger;
    }

    /// <summary>
    /// Lists every plugin the loader knows, available or not, keyed by plugin id.
    /// </summary>
    [HttpGet("plugins")]
    public async Task<SuccessResponse<BridgeConfiguration>> GetBridgePlugins()
    {
        var pluginInfo = await _bridgePluginLoader.GetPluginInfoAsync();

        // Each loader entry becomes one BridgePluginInfo, with the dictionary key as Id; ToList
        // builds the list once, so the count logged below describes the list actually returned.
        var pluginsList = pluginInfo.Select(kvp => new BridgePluginInfo
        {
            Id = kvp.Key,
            Name = kvp.Value.Name,
            IsAvailable = kvp.Value.IsAvailable,
            Version = kvp.Value.Version
        }).ToList();

        // Logs the count and each plugin at debug level to help diagnose discovery problems.
        _logger.LogInformation("Bridge configuration requested. Found {PluginCount} plugins", pluginInfo.Count);
        foreach (var plugin in pluginInfo)
        {
            _logger.LogDebug("Plugin: {PluginId} - {PluginName} v{Version} (Available: {Available})",
                plugin.Key, plugin.Value.Name, plugin.Value.Version, plugin.Value.IsAvailable);
        }

        var bridgeConfig = new BridgeConfiguration
        {
            Plugins = pluginsList
        };

        // Logs the built list rather than the loader's result, so any difference between what was
        // discovered and what is returned shows up in debug output.
        _logger.LogDebug("Config.Plugins dictionary has {Count} entries", bridgeConfig.Plugins.Count);
        foreach (var plugin in bridgeConfig.Plugins)
        {
            _logger.LogDebug("Config.Plugins[{Key}] = Name: {Name}, Version: {Version}, Available: {Available}",
                plugin.Id, plugin.Name, plugin.Version, plugin.IsAvailable);
        }

        return new SuccessResponse<BridgeConfiguration>(bridgeConfig);
    }

    /// <summary>
    /// Checks run in order: unknown id gives 404, unavailable plugin gives 503, missing patient
    /// info gives 400, and a false result from the plugin gives 500.
    /// </summary>
    [HttpPost("plugins/{pluginId}/launch")]
    public async Task<IActionResult> LaunchPlugin([FromRoute] string pluginId, [FromBody] LaunchPluginRequest launchPluginRequest)
    {
        // Exceptions from the lookup, the availability check or the plugin call are all caught
        // below and turned into a 500.
        try
        {
            var plugin = await _bridgePluginLoader.GetPluginByIdAsync(pluginId);
            if (plugin == null)
            {
                // An unknown id ends the request here, before any plugin method is called.
                return NotFound(new { error = $"Bridge plugin '{pluginId}' not found" });
            }

            // Availability is checked before the body, so an unavailable plugin reports 503 even
            // when the request is invalid.
            var isAvailable = await plugin.IsAvailableAsync();
            if (!isAvailable)
            {
                return StatusCode(StatusCodes.Status503ServiceUnavailable, new { error = "Bridge plugin is not available", service = plugin.Name });
            }

            var patientInfo = launchPluginRequest.PatientInfo;
            if (patientInfo == null)
            {
                return BadRequest(new { error = "Patient info is required", service = plugin.Name });
            }

            // The plugin reports success as a bool; false becomes a 500, while a thrown exception
            // goes to the catch block instead.
            var result = await plugin.HandleBridgeRequestAsync(patientInfo);

            if (!result)
            {
                return StatusCode(StatusCodes.Status500InternalServerError, new { error = "Bridge plugin failed to handle the request", service = plugin.Name });
            }

            return Ok(new { message = "Patient info processed successfully", service = plugin.Name });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing patient info for plugin {PluginId}", pluginId);
            // Unlike the other failure responses, this one sends the exception message as details
            // instead of the plugin name.
            return StatusCode(StatusCodes.Status500InternalServerError, new { error = "Error processing patient info", details = ex.Message });
        }
    }
}
