/*
 * Loads a plugin's managed and native dependencies from the paths resolved for the plugin file, in
 * a collectible context so the plugin can be unloaded.
 */
using System.Runtime.Loader;
using Microsoft.Extensions.Logging;

namespace RenveLio.Services;

internal class PluginLoadContext : AssemblyLoadContext
{
    private readonly AssemblyDependencyResolver _resolver;
    private readonly ILogger _logger;

    /// <summary>
    /// base(true) makes the context collectible; logger may be null, so each log call uses ?..
    /// </summary>
    public PluginLoadContext(string pluginPath, ILogger? logger = null) : base(true)
    {
        _resolver = new AssemblyDependencyResolver(pluginPath);
        _logger = logger;
    }
    protected override System.Reflection.Assembly Load(System.Reflection.AssemblyName assemblyName)
    {
        string? assemblyPath = _resolver.ResolveAssemblyToPath(assemblyName);
        if (assemblyPath != null)
        {
            _logger?.LogDebug("Loading assembly {AssemblyName} from {AssemblyPath}", assemblyName.Name, assemblyPath);
            return LoadFromAssemblyPath(assemblyPath);
        }

        // Returning null lets the runtime fall back to the default context, e.g. for shared
        // framework assemblies.
        return null;
    }

    protected override nint LoadUnmanagedDll(string unmanagedDllName)
    {
        string? path = _resolver.ResolveUnmanagedDllToPath(unmanagedDllName);
        if (path != null)
        {
            _logger?.LogDebug("Loading unmanaged library {LibraryName} from {LibraryPath}", unmanagedDllName, path);
            return LoadUnmanagedDllFromPath(path);
        }

        // IntPtr.Zero likewise hands the library to the default native search.
        return IntPtr.Zero;
    }
}
