/*
 * Tests the service's /health answer and the device list for DriverType.NanoPix. The health fields
 * are compared with the values the service's own IUpdateService and IAppVersionService report. The
 * NanoPix test enables the driver through ISettingsService while the service runs and expects the
 * next GetDevices to list the sensor folder.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using RenveLio.Models.Enums;
using RenveLio.Models.Output;
using RenveLio.Services;

namespace RenveLio.Tests;

public class StartTests
{
    [Fact]
    public async Task HealthAnswersWithTheHostsUpdateTypeAndVersion()
    {
        await using var service = RunningService.Start();

        var health = await service.Http.GetFromJsonAsync<JsonElement>("/health");

        // The enums are compared as integers, because the health JSON carries them as numbers.
        Assert.Equal((int)Microsoft.Extensions.Diagnostics.HealthChecks.HealthStatus.Healthy, health.GetProperty("status").GetInt32());
        Assert.Equal((int)service.Get<IUpdateService>().UpdateType, health.GetProperty("updateType").GetInt32());
        Assert.Equal(service.Get<IAppVersionService>().Version.ToString(), health.GetProperty("version").GetString());
    }

    [Fact]
    public async Task HubListsNanoPixSensorFoldersOnlyWhileNanoPixIsOn()
    {
        // The sensor folder exists before startup but is listed only after NanoPix is turned on.
        Directory.CreateDirectory(Path.Combine(AppConstants.NANOPIX_SENSORS_FOLDER, "Sensor A"));
        await using var service = RunningService.Start("--nanopix", "off");
        await using var hub = await service.ConnectHubAsync();

        var whileOff = await hub.InvokeAsync<AvailableDevices>("GetDevices");
        await service.Get<ISettingsService>().Save(new ValueObjects.NanoPixSettings { Enabled = true });
        var whileOn = await hub.InvokeAsync<AvailableDevices>("GetDevices");

        Assert.DoesNotContain(whileOff.Devices, d => d.DriverType == DriverType.NanoPix);
        Assert.Contains(whileOn.Devices, d => d.DriverType == DriverType.NanoPix && d.Name == "Sensor A");
    }
}
