using LiteDB;
using RenveLio.Extensions;
using RenveLio.Hubs.Imaging;
using RenveLio.Settings;
using RenveLio.TypeConverters;
using Serilog;
using Serilog.Core;

namespace RenveLio;

/// <summary>
/// Composes the imaging service and starts it; the host program (the tray app) adds its own
/// services through the callback and keeps the returned host until it exits.
/// </summary>
public class PelletecWebApp
{
    /// <summary>
    /// Raised when the portal asks for the offline capture screen; the host program shows it.
    /// </summary>
    public static event Action? LaunchOfflineCapture;

    public static void LaunchOfflineCaptureScreen() => LaunchOfflineCapture?.Invoke();

    public IHost StartApp(Action<IServiceCollection, IConfiguration> configureHostServices)
    {
        // appsettings.json is read from beside the binaries, whatever folder the program is
        // started from.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            ContentRootPath = AppContext.BaseDirectory
        });

        // The level switch is shared with the tray app, which turns debug logging on and off.
        var levelSwitch = new LoggingLevelSwitch();
        var logger = new LoggerConfiguration()
            .MinimumLevel.ControlledBy(levelSwitch)
            .WriteTo.File(Path.Combine(AppConstants.APP_DATA_FOLDER, "Logs", "log.txt"), rollingInterval: RollingInterval.Day)
            .CreateLogger();
        builder.Services.AddSingleton(levelSwitch);
        builder.Services.AddSingleton<ILogger>(logger);
        builder.Services.AddSerilog(logger, dispose: true);

        builder.Services.AddImageDatabase();
        builder.Services.AddServicesAndRepositories();
        builder.Services.AddTwain();
        builder.Services.AddWia();
        builder.Services.AddSchick();
        builder.Services.AddNanoPix();
        builder.Services.Configure<GRPCSettings>(builder.Configuration.GetSection(nameof(GRPCSettings)));

        // The controllers live in this library, not in the program that starts it.
        builder.Services.AddControllers()
            .AddApplicationPart(typeof(PelletecWebApp).Assembly)
            .AddJsonOptions(options => options.JsonSerializerOptions.Converters.Add(new TypeConverterJsonAdapterFactory()));
        builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.Converters.Add(new TypeConverterJsonAdapterFactory()));
        builder.Services.AddSignalR()
            .AddJsonProtocol(options => options.PayloadSerializerOptions.Converters.Add(new TypeConverterJsonAdapterFactory()));
        builder.Services.AddHealthChecks();

        configureHostServices(builder.Services, builder.Configuration);

        var app = builder.Build();
        app.MapControllers();
        app.MapHub<ImagingHub>("/hubs/imaging");
        app.MapCustomHealthChecks();

        // The database is registered as an instance, which the container does not dispose.
        app.Lifetime.ApplicationStopped.Register(() => app.Services.GetRequiredService<LiteDatabase>().Dispose());

        app.Start();
        return app;
    }
}
