/*
 * Finds bridge plugins asynchronously, looks one up by string id, and returns plugin info keyed by
 * string.
 */
using PelletecBridge.Contracts.Interfaces;

namespace RenveLio.Services;

public interface IBridgePluginLoader
{
    Task<IEnumerable<IBridgeInterface>> GetAvailablePluginsAsync();
    Task<IBridgeInterface?> GetPluginByIdAsync(string pluginId);
    Task<Dictionary<string, Models.Output.BridgePluginInfo>> GetPluginInfoAsync();
    Task<bool> HasAvailablePluginsAsync();
}
