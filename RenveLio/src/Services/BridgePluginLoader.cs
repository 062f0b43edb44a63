/*
 * Discovers bridge plugins on first use and serves them to callers. Every public method first
 * awaits LoadPluginsIfNeededAsync, which scans the plugins directory under a lock and fills
 * _plugins. A subfolder's plugin loads only if the folder holds a DLL named after itself and that
 * DLL passes the signature check; it is then loaded into its own load context and instantiated.
 * The folder name becomes the plugin id, used both for lookups and as the key of the info
 * dictionary. Availability is not cached, so each call that reports it asks every plugin again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading.Tasks;
using PelletecBridge.Contracts.Interfaces;
using RenveLio.Models.Output;
using Microsoft.Extensions.Logging;

namespace RenveLio.Services;

public class BridgePluginLoader : IBridgePluginLoader
{
    private readonly ILogger<BridgePluginLoader> _logger;
    /// <summary>
    /// Loaded plugins in folder scan order, each paired with its folder name; entries are added
    /// only inside LoadPlugins while _loadPluginsLock is held.
    /// </summary>
    private readonly List<(string Id, IBridgeInterface Plugin)> _plugins = [];
    /// <summary>
    /// One load context for each plugin folder name, kept after loading; a rescan replaces the
    /// entry stored under the same name.
    /// </summary>
    private readonly Dictionary<string, AssemblyLoadContext> _pluginContexts = [];
    private readonly object _loadPluginsLock = new();

    public BridgePluginLoader(ILogger<BridgePluginLoader> logger)
    {
        _logger = logger;
    }

    public async Task<IEnumerable<IBridgeInterface>> GetAvailablePluginsAsync()
    {
        await LoadPluginsIfNeededAsync();
        
        // ToList copies the plugins, so the caller gets a snapshot that later changes to _plugins
        // do not affect.
        return _plugins.Select(p => p.Plugin).ToList();
    }

    public async Task<bool> HasAvailablePluginsAsync()
    {
        await LoadPluginsIfNeededAsync();
        
        // Check if any plugins are actually available (not just loaded)
        foreach (var (id, plugin) in _plugins)
        {
            // Plugins are asked one at a time, and the loop stops at the first that reports
            // available, so later plugins are not queried; an exception from IsAvailableAsync
            // reaches the caller.
            if (await plugin.IsAvailableAsync())
            {
                return true;
            }
        }
        
        return false;
    }

    public async Task<IBridgeInterface?> GetPluginByIdAsync(string pluginId)
    {
        await LoadPluginsIfNeededAsync();
        
        // Ids compare without regard to case. With no match, FirstOrDefault yields the default
        // tuple, whose Plugin is null, so the method returns null rather than throwing.
        return _plugins.FirstOrDefault(p => 
            string.Equals(p.Id, pluginId, StringComparison.OrdinalIgnoreCase)).Plugin;
    }

    public async Task<Dictionary<string, BridgePluginInfo>> GetPluginInfoAsync()
    {
        await LoadPluginsIfNeededAsync();
        
        var pluginInfo = new Dictionary<string, BridgePluginInfo>();
        
        foreach (var (id, plugin) in _plugins)
        {
            // Each plugin's availability is awaited in turn, so one slow plugin delays the whole
            // result.
            var isAvailable = await plugin.IsAvailableAsync();
            
            pluginInfo[id] = new BridgePluginInfo
            {
                Id = id,
                Name = plugin.Name,
                Version = plugin.Version,
                IsAvailable = isAvailable
            };
        }
        
        return pluginInfo;
    }

    private async Task LoadPluginsIfNeededAsync()
    {
        // An empty plugin list means "not loaded yet", so when no plugin loads, every later call
        // scans the folder again. The check takes the lock, so a caller waits for a load in
        // progress instead of reading the list while it is filled.
        lock (_loadPluginsLock)
        {
            if (_plugins.Count > 0)
            {
                return; // already loaded
            }
        }

        // The scan runs on a thread-pool thread, so the caller's thread is not held up by disk and
        // reflection work.
        await Task.Run(() =>
        {
            lock (_loadPluginsLock)
            {
                // Checked again because another caller may have finished loading between the first
                // check and taking this lock.
                if (_plugins.Count > 0)
                {
                    return; // already loaded
                }

                try
                {
                    LoadPlugins();
                }
                catch (Exception e)
                {
                    // Errors thrown outside the per-plugin handling, such as a failure listing the
                    // directory, end the scan here; plugins added before the failure stay in the
                    // list.
                    _logger.LogError(e, "Error loading bridge plugins");
                }
            }
        });

    }

    /// <summary>
    /// Expects each subfolder Name to contain Name.dll; for example, folder Foo yields id Foo only
    /// if Foo/Foo.dll exists. Folders without that DLL, and plugins that fail to load, are skipped
    /// with a log entry while the rest still load.
    /// </summary>
    private void LoadPlugins()
    {
        // Get directory path from AppConstants
        var pluginsDirectory = AppConstants.BRIDGE_PLUGINS_DIRECTORY;
        
        _logger.LogInformation("Looking for bridge plugins in directory: {PluginsDirectory}", pluginsDirectory);
        
        // Check if directory exists
        if (!Directory.Exists(pluginsDirectory))
        {
            _logger.LogWarning("Bridge plugins directory does not exist: {PluginsDirectory}", pluginsDirectory);
            return;
        }
        
        // Get all subdirectories in the plugins directory
        var pluginDirectories = Directory.GetDirectories(pluginsDirectory);
        _logger.LogInformation("Found {DirCount} plugin directories in bridge plugins directory", pluginDirectories.Length);
        
        foreach (var pluginDir in pluginDirectories)
        {
            var pluginId = Path.GetFileName(pluginDir);
            _logger.LogInformation("Checking plugin directory: {PluginDir}", pluginId);
            
            // Look for the plugin DLL that matches the directory name
            var expectedDllName = pluginId + ".dll";
            var dllPath = Path.Combine(pluginDir, expectedDllName);
            
            if (!File.Exists(dllPath))
            {
                _logger.LogWarning("Plugin DLL not found (expected {ExpectedDll} in {PluginDir})", expectedDllName, pluginId);
                continue;
            }
            
            // Load the plugin from the DLL
            var plugin = LoadPluginFromDll(dllPath, pluginDir);
            // A null result means the DLL failed the signature check, the type lookup or
            // construction; the reason has already been logged.
            if (plugin != null)
            {
                _plugins.Add((pluginId, plugin));
                _logger.LogInformation("Loaded bridge plugin: {PluginName} v{PluginVersion} from {DllPath}", plugin.Name, plugin.Version, dllPath);
            }
        }
        
        _logger.LogInformation("Loaded {PluginCount} bridge plugins", _plugins.Count);
    }

    private IBridgeInterface? LoadPluginFromDll(string dllPath, string pluginDirectory)
    {
        try
        {
            // The signature is checked before the assembly is loaded, so a DLL that fails it never
            // has its code run.
            if (!PluginSignatureVerifier.IsTrustedSignedAssembly(dllPath, _logger))
            {
                _logger.LogWarning("Plugin signature verification failed for {DllPath}. Plugin will not be loaded.", dllPath);
                return null;
            }

            // Each plugin gets a separate load context built from its own folder, and that context
            // is kept in _pluginContexts under the folder name.
            var context = new PluginLoadContext(pluginDirectory, _logger);
            var assembly = context.LoadFromAssemblyPath(dllPath);
            var pluginId = Path.GetFileName(pluginDirectory);
            _pluginContexts[pluginId] = context;

            // Find the type that implements IBridgeInterface
            var pluginType = assembly.GetTypes()
                .FirstOrDefault(t => typeof(IBridgeInterface).IsAssignableFrom(t) && 
                                   !t.IsInterface && 
                                   !t.IsAbstract);

            // When no concrete class implements IBridgeInterface the plugin is skipped; when there
            // are several, the first in GetTypes order was taken above.
            if (pluginType == null)
            {
                _logger.LogWarning("No class implementing IBridgeInterface found in {DllPath}", dllPath);
                return null;
            }

            // Create an instance of the plugin
            var pluginInstance = Activator.CreateInstance(pluginType) as IBridgeInterface;
            // Activator.CreateInstance needs a public parameterless constructor; without one it
            // throws, and the outer catch logs the error and returns null.
            if (pluginInstance == null)
            {
                _logger.LogWarning("Failed to create instance of plugin type {PluginType} from {DllPath}", pluginType.Name, dllPath);
                return null;
            }

            return pluginInstance;
        }
        catch (Exception ex)
        {
            // A failure here affects only this plugin; LoadPlugins goes on with the next folder.
            _logger.LogError(ex, "Error loading plugin from {DllPath}", dllPath);
            return null;
        }
    }
}
