/*
 * Adds the app's services to the DI container. It opens the LiteDB image database and indexes its
 * file metadata. It registers the services, repositories and hosted services as singletons. Each
 * device integration registers itself as an IDeviceIntegration, so several can be registered side
 * by side. Schick's HTTP clients get their base URL from the saved settings and use a shared retry
 * policy.
 */
using RenveLio.Hubs.Imaging;
using RenveLio.Integrations;
using RenveLio.Repositories;
using RenveLio.Services;
using RenveLio.ValueObjects;
using Pelletec.Integration.NanoPix;
using Pelletec.NTwain;
using DSIO.Api.Sdk.Client;
using DSIO.Api.Sdk.Client.V1;
using LiteDB;
using Microsoft.Extensions.DependencyInjection;
using Polly.Extensions.Http;
using Polly;

namespace RenveLio.Extensions;

public static class DependencyInjectionExtensions
{
    public static void AddImageDatabase(this IServiceCollection services)
    {
        // The data folder is created first, because LiteDatabase needs the database file's
        // directory to exist.
        if (!Directory.Exists(AppConstants.DB_DATA_FOLDER))
            Directory.CreateDirectory(AppConstants.DB_DATA_FOLDER);

        var databasePath = Path.Combine(AppConstants.DB_DATA_FOLDER, "ImageDB.db");

        // One LiteDatabase instance is opened here and shared as a singleton for the app's
        // lifetime.
        var liteDatabase = new LiteDatabase(databasePath);

        // "_files" is the collection that LiteDB file storage uses by default, so these indexes
        // speed up searches over stored image metadata.
        var collection = liteDatabase.GetCollection("_files");
        // Index paths follow the metadata document's field names; renaming an ImageMetadata
        // property requires changing the matching path here.
        collection.EnsureIndex("metadata.DateTime");
        collection.EnsureIndex("metadata.PatientId");
        collection.EnsureIndex("metadata.MountId");
        collection.EnsureIndex("metadata.FirstName");
        collection.EnsureIndex("metadata.LastName");

        services.AddSingleton(liteDatabase);
        // The file storage comes from the same database, so stored files and their metadata live
        // in one file.
        services.AddSingleton(liteDatabase.FileStorage);
    }

    public static void AddServicesAndRepositories(this IServiceCollection services)
    {
        services.AddSingleton<IImageRepository, ImageRepository>();
        services.AddSingleton<IImageService, ImageService>();
        services.AddSingleton<IDeviceService, DeviceService>();
        services.AddSingleton<ISettingsRepository, SettingsRepository>();
        services.AddSingleton<ISettingsService, SettingsService>();
        services.AddSingleton<IImagingHubCaptureService, ImagingHubCaptureService>();
        services.AddSingleton<IBridgePluginLoader, BridgePluginLoader>();
        services.AddHostedService<HeartbeatBackgroundService>();
        services.AddHostedService<ImageCleanupBackgroundService>();
        services.AddHostedService<HostedLifecycleService>();
    }

    // DI extension for Schick integration
    public static void AddSchick(this IServiceCollection services)
    {
        services.AddHttpClient<ISchickModalityClient, SchickModalityClient>((client) =>
        {
            // The base URL is read from the Schick settings each time this client is configured,
            // and its path is replaced by the modality path.
            var serviceProvider = services.BuildServiceProvider();
            var settingsService = serviceProvider.GetRequiredService<ISettingsService>();
            var baseUri = new UriBuilder(settingsService.GetSchickSettings().BaseUrl)
            {
                Path = SchickModalityClient.MODALITY_PATH
            };
            client.BaseAddress = baseUri.Uri;
        }).AddPolicyHandler(GetRetryPolicy());

        services.AddHttpClient<ISchickFiltersClient, SchickFiltersClient>((client) =>
        {
            var serviceProvider = services.BuildServiceProvider();
            var settingsService = serviceProvider.GetRequiredService<ISettingsService>();
            // Same base URL as the modality client, but with the filters path.
            var baseUri = new UriBuilder(settingsService.GetSchickSettings().BaseUrl)
            {
                Path = SchickFiltersClient.FILTERS_PATH
            };
            client.BaseAddress = baseUri.Uri;
        }).AddPolicyHandler(GetRetryPolicy());

        services.AddSingleton<IDeviceIntegration, SchickIntegration>();
    }

    // DI extension for TWAIN integration
    public static void AddTwain(this IServiceCollection services)
    {
        // The factory picks an implementation when the singleton is first resolved, using the
        // InProcess flag: false gives the gRPC proxy and true gives the in-process TWAIN
        // integration.
        services.AddSingleton<IDeviceIntegration>(serviceProvider =>
        {
            var settingsService = serviceProvider.GetRequiredService<ISettingsService>();
            var twainSettingsOptions = settingsService.GetTwainSettings();
            if (!twainSettingsOptions.InProcess)
            {
                return ActivatorUtilities.CreateInstance<TwainIntegrationGrpcProxy>(serviceProvider);
            }
            else
            {
                return ActivatorUtilities.CreateInstance<TwainIntegration>(serviceProvider);
            }
        });

        // A new ILog is created each time one is resolved.
        services.AddTransient<ILog, TwainTraceLogger>();
    }

    // DI extension for WIA integration
    public static void AddWia(this IServiceCollection services)
    {
        services.AddSingleton<IDeviceIntegration, WiaIntegration>();
    }

    public static void AddNanoPix(this IServiceCollection services)
    {
        services.AddSingleton<IDeviceIntegration, NanoPixIntegration>();
        // The NanoPix module is initialised during service registration, before the container is
        // built.
        NanoPixModule.Initialize();
    }

    private static IAsyncPolicy<HttpResponseMessage> GetRetryPolicy()
    {
        // The policy retries transient HTTP failures plus 500 and 503 responses up to 5 times with
        // a fixed one-second wait, so a request can make up to 6 attempts over about 5 seconds of
        // waiting.
        return HttpPolicyExtensions
            .HandleTransientHttpError()
            .OrResult(msg => msg.StatusCode is System.Net.HttpStatusCode.InternalServerError or System.Net.HttpStatusCode.ServiceUnavailable)
            .WaitAndRetryAsync(5, retryAttempt => TimeSpan.FromSeconds(1)
            );
    }
}
