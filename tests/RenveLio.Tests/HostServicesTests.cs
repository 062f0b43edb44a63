/*
 * Checks what the host wires up besides capture: support endpoints, plug-in loading, the device
 * refresh and image cleanup at start, ending capture on shutdown, and the retention limits.
 * Several tests prepare state in the run's shared data folder and then start a service to see the
 * effect. That state is either files placed before Start or settings saved through
 * ISettingsService. Tests that save settings put the defaults back at the end, because later tests
 * read the same store.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Hosting;
using PelletecBridge.Contracts.Interfaces;
using PelletecBridge.Contracts.Models;
using RenveLio.Entities;
using RenveLio.Integrations;
using RenveLio.Models.Enums;
using RenveLio.Models.Input;
using RenveLio.Models.Output;
using RenveLio.Repositories;
using RenveLio.Services;
using RenveLio.ValueObjects;

namespace RenveLio.Tests;

/// <summary>
/// A plug-in that would load if the signature check let an unsigned assembly through.
/// </summary>
public class UnsignedPlugin : IBridgeInterface
{
    public string Name => "Unsigned";
    public string Version => "1.0";
    /// <summary>
    /// Reports itself available and accepts every request, so an empty plug-in list can only come
    /// from the load being refused.
    /// </summary>
    public Task<bool> IsAvailableAsync() => Task.FromResult(true);
    public Task<bool> HandleBridgeRequestAsync(PatientInfo patientInfo) => Task.FromResult(true);
}

public class HostServicesTests
{
    [Fact]
    public async Task SupportAnswersThroughTheHostsServices()
    {
        await using var service = RunningService.Start();

        var machine = await service.Http.GetFromJsonAsync<MachineInfo>("/support/machine");
        // The update call has no body; only its 200 status is checked.
        var update = await service.Http.PostAsync("/support/update", null);

        // Expected values are read from the host's own IAppVersionService, so the comparison holds
        // on any machine.
        var expected = service.Get<IAppVersionService>().GetMachineInfo();
        Assert.Equal((expected.MachineName, expected.UniqueIdentifier, expected.AisVersion),
            (machine!.MachineName, machine.UniqueIdentifier, machine.AisVersion));
        Assert.Equal(HttpStatusCode.OK, update.StatusCode);
    }

    [Fact]
    public async Task UnsignedPluginNeverLoads()
    {
        var pluginFolder = Path.Combine(AppConstants.BRIDGE_PLUGINS_DIRECTORY, "RenveLio.Tests");
        Directory.CreateDirectory(pluginFolder);
        // The test assembly, which contains UnsignedPlugin, is copied into a plug-in folder of its
        // own before the service starts. Overwrite is on, so repeated runs replace the file.
        File.Copy(typeof(UnsignedPlugin).Assembly.Location, Path.Combine(pluginFolder, "RenveLio.Tests.dll"), true);
        await using var service = RunningService.Start();

        var plugins = await service.Http.GetFromJsonAsync<SuccessResponse<BridgeConfiguration>>("/bridge/plugins");
        var launch = await service.Http.PostAsJsonAsync("/bridge/plugins/RenveLio.Tests/launch",
            new LaunchPluginRequest { PatientInfo = new PatientInfo { FirstName = "Ada" } });

        Assert.Empty(plugins!.Data.Plugins);
        // Launching by the folder name answers 404, so the refused plug-in cannot be reached by
        // name either.
        Assert.Equal(HttpStatusCode.NotFound, launch.StatusCode);
    }

    [Fact]
    public async Task DevicesAreRefreshedAtStart()
    {
        // TWAIN_SOURCES_FOLDER points at DataRoot/TwainSources, so this folder shows up as a TWAIN
        // source. It is created before Start, so the refresh at start is what finds it.
        Directory.CreateDirectory(Path.Combine(RunningService.DataRoot, "TwainSources", "Refreshed Source"));
        await using var service = RunningService.Start();
        await using var hub = await service.ConnectHubAsync();

        // The refresh runs in the background, so DeviceListed polls GetDevices until the source
        // appears.
        await RunningService.DeviceListed(hub, DriverType.Twain, "Refreshed Source");
    }

    [Fact]
    public async Task ShutdownStopsTheCaptureSession()
    {
        TestImages.NanoPixSensor("Sensor S");
        // The service is not disposed by using, because the test disposes it itself and checks the
        // integration afterwards. That is why the integration is fetched first.
        var service = RunningService.Start("--nanopix", "on");
        var nanoPix = service.Get<IEnumerable<IDeviceIntegration>>().Single(i => i.DriverType == DriverType.NanoPix);
        // The session is opened through IDeviceService directly, without a hub connection.
        await service.Get<IDeviceService>().StartDeviceAsync(DriverType.NanoPix, "Sensor S");
        Assert.True(nanoPix.IsCapturing);

        await service.DisposeAsync();

        Assert.False(nanoPix.IsCapturing);
    }

    [Fact]
    public async Task CleanupDeletesImagesOlderThanTheRetention()
    {
        // Stores a one-byte image dated daysOld days back; only its date matters here.
        string Seed(RunningService service, int daysOld) => service.Get<IImageRepository>().AddImage(new MemoryStream([1]), new ImageMetadata
        {
            DateTime = DateTime.Now.AddDays(-daysOld), FileName = "old.png", MimeType = "image/png", Width = 1, Height = 1,
            CaptureApp = CaptureApp.Portal, FirstName = "Old", LastName = "Timer", DateOfBirth = DateTime.Today,
            MountLayout = "Grid", DeviceName = "Seeder", Uploaded = false
        });
        string kept, deleted;
        // Retention is saved and the images are seeded in a first service; the deletion is
        // expected after a second start. With 10 days, the 9-day image stays and the 11-day one
        // goes.
        await using (var seeding = RunningService.Start())
        {
            await seeding.Get<ISettingsService>().Save(new GeneralSettings { ImageRetentionDays = 10 });
            kept = Seed(seeding, 9);
            deleted = Seed(seeding, 11);
        }

        await using var service = RunningService.Start();

        var repository = service.Get<IImageRepository>();
        // Cleanup happens in the background, so the test polls until the old image can no longer
        // be fetched.
        await RunningService.Until(() => repository.GetImageById(deleted).IsFailed);
        Assert.True(repository.GetImageById(kept).IsSuccess);
        // Settings persist in the shared data folder. The defaults are restored so later tests
        // don't inherit a 10-day retention.
        await service.Get<ISettingsService>().Save(new GeneralSettings());
    }

    [Fact]
    public async Task RetentionOutsideOneToNinetyDaysIsRefused()
    {
        await using var service = RunningService.Start();
        var settings = service.Get<ISettingsService>();

        // Both 0 and 91 are refused. 90 is accepted and read back as the upper end.
        Assert.True((await settings.Save(new GeneralSettings { ImageRetentionDays = 91 })).IsFailed);
        Assert.True((await settings.Save(new GeneralSettings { ImageRetentionDays = 0 })).IsFailed);
        Assert.True((await settings.Save(new GeneralSettings { ImageRetentionDays = 90 })).IsSuccess);
        Assert.Equal(90, settings.GetGeneralSettings().ImageRetentionDays);
        // Restores the defaults for the tests that follow.
        await settings.Save(new GeneralSettings());
    }
}
