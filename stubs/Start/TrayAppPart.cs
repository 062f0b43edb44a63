// Stand-in for the tray app (ValsaTra), which needs WPF: starts the imaging service as
// App.OnStartup does, with plain stand-ins for the services the tray app registers, and saves
// integration settings from the command line as the tray app's settings pages do.
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using LiteDB;
using RenveLio;
using RenveLio.Extensions;
using RenveLio.Repositories;
using RenveLio.Services;
using Serilog;

namespace Start;

public static class TrayAppPart
{
    /// <summary>
    /// Options: --nanopix on|off, --schick &lt;service URL&gt;|off, --twain in-process|host.
    /// Runs until Ctrl+C or SIGTERM, then stops the service.
    /// </summary>
    public static void Main(string[] args)
    {
        using var host = Start(args);
        Console.WriteLine("Imaging service listening on " + string.Join(", ",
            host.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses));
        host.WaitForShutdown();
    }

    /// <summary>
    /// Starts the service; settings given as options are saved first, so that they take effect on
    /// this start, as the tray app's take effect on its next start.
    /// </summary>
    public static IHost Start(params string[] args)
    {
        if (args.Length > 0)
        {
            SaveSettings(args);
        }

        return StartService();
    }

    /// <summary>
    /// Saves through the service's own settings service, over its database, before the service
    /// runs.
    /// </summary>
    private static void SaveSettings(string[] args)
    {
        var services = new ServiceCollection();
        services.AddSingleton<ILogger>(Serilog.Core.Logger.None);
        services.AddImageDatabase();
        services.AddSingleton<ISettingsRepository, SettingsRepository>();
        services.AddSingleton<ISettingsService, SettingsService>();
        services.AddSchick();
        using var provider = services.BuildServiceProvider();
        using var database = provider.GetRequiredService<LiteDatabase>();

        var settingsService = provider.GetRequiredService<ISettingsService>();
        for (var i = 0; i < args.Length; i += 2)
        {
            var value = i + 1 < args.Length ? args[i + 1] : throw new ArgumentException($"{args[i]} needs a value.");
            var result = args[i] switch
            {
                "--nanopix" => SaveNanoPix(settingsService, value == "on"),
                "--schick" => SaveSchick(settingsService, value),
                "--twain" => SaveTwain(settingsService, value == "in-process"),
                _ => throw new ArgumentException($"Unknown option {args[i]}.")
            };
            result.Errors.ForEach(e => Console.Error.WriteLine($"{args[i]} {value}: {e.Message}"));
        }
    }

    private static IHost StartService()
    {
        var host = new PelletecWebApp().StartApp((services, configuration) =>
        {
            services.AddSingleton<IWindowHandleService, WindowHandleStandIn>();
            services.AddSingleton<IAppVersionService, AppVersionStandIn>();
            services.AddSingleton<IUpdateService, UpdateStandIn>();
        });

        // The tray app makes the plug-ins folder at start and shows its offline capture page when
        // the portal asks for it.
        Directory.CreateDirectory(AppConstants.BRIDGE_PLUGINS_DIRECTORY);
        PelletecWebApp.LaunchOfflineCapture -= ShowOfflineCapture;
        PelletecWebApp.LaunchOfflineCapture += ShowOfflineCapture;
        return host;
    }

    private static void ShowOfflineCapture() => Console.WriteLine("Offline capture requested: the tray app would show its offline capture page now.");

    private static FluentResults.Result SaveNanoPix(ISettingsService settingsService, bool enabled)
    {
        var settings = settingsService.GetNanoPixSettings();
        settings.Enabled = enabled;
        return settingsService.Save(settings).GetAwaiter().GetResult();
    }

    private static FluentResults.Result SaveSchick(ISettingsService settingsService, string value)
    {
        var settings = settingsService.GetSchickSettings();
        settings.Enabled = value != "off";
        if (settings.Enabled)
        {
            settings.BaseUrl = value;
        }
        return settingsService.Save(settings).GetAwaiter().GetResult();
    }

    private static FluentResults.Result SaveTwain(ISettingsService settingsService, bool inProcess)
    {
        var settings = settingsService.GetTwainSettings();
        settings.InProcess = inProcess;
        return settingsService.Save(settings).GetAwaiter().GetResult();
    }
}
