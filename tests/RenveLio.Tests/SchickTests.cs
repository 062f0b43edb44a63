/*
 * Tests DriverType.Schick against a sensor service hosted in the test process on a real Kestrel
 * port, with its devices read from a JSON file. Each test starts a SensorService first and passes
 * its URL to the app with --schick. Exposures are simulated by saving a random-noise PNG into a
 * device's exposure folder. Results are observed through hub pushes, IDeviceService events or the
 * sensor service's own client. The extern alias lets the test reference the sensor service's
 * Program type without a clash with other types of the same name. Dispose turns
 * SchickSettings.Enabled off after each test.
 */
extern alias Sirona;

using System.Text.Json;
using DSIO.Api.Sdk.Client;
using DSIO.Api.Sdk.Client.V1;
using LiteDB;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using OpenCvSharp;
using RenveLio.Models.Enums;
using RenveLio.Models.Events;
using RenveLio.Models.Input;
using RenveLio.Models.Output;
using RenveLio.Repositories;
using RenveLio.Services;
using RenveLio.ValueObjects;

namespace RenveLio.Tests;

/// <summary>
/// xUnit creates a new instance for each test and calls Dispose after that test, so the settings
/// reset below runs once per test.
/// </summary>
public class SchickTests : IDisposable
{
    /// <summary>
    /// Port 9 on loopback, where nothing is expected to answer, so a save pointing here cannot
    /// reach a sensor service.
    /// </summary>
    private const string DeadUrl = "http://127.0.0.1:9";

    // Leaves Schick off, so later tests' device lists don't wait on this test's stopped sensor service.
    public void Dispose()
    {
        // This runs after the test's await using blocks have disposed the service, and it opens
        // the settings database file directly.
        using var database = new LiteDatabase(Path.Combine(AppConstants.DB_DATA_FOLDER, "ImageDB.db"));
        var repository = new SettingsRepository(database);
        var settings = repository.GetApplicationSettings();
        // Only Enabled is changed; the URL and the other Schick settings keep their saved values.
        settings.SchickSettings.Enabled = false;
        repository.Save(settings);
    }

    [Fact]
    public async Task CaptureSessionStoresAndPushesEachExposure()
    {
        await using var sensor = SensorService.Start();
        await using var service = RunningService.Start("--schick", sensor.Url);
        await using var hub = await service.ConnectHubAsync();
        var results = new Received<ImageCaptureResult>(hub, "OnImageResult");

        await hub.InvokeAsync<JsonElement>("StartCapturing", DriverType.Schick, "Schick 33", new CaptureInfo
            { FirstName = "Ann", LastName = "Lee", DateOfBirth = new DateTime(1980, 1, 2), MountLayout = "FMX", CaptureApp = CaptureApp.Portal });
        // Two exposures of different widths, 40 and 50, let each pushed result be matched to its
        // exposure by Width.
        foreach (var width in new[] { 40, 50 })
        {
            using var exposure = Noise(width);
            sensor.Expose(exposure);
            var result = await results.Next(20);
            Assert.Equal(("Schick 33", width), (result.DeviceName, result.Width));
            // Each pushed result must also be stored, so it can be fetched by its Id through
            // IImageService.
            Assert.True(service.Get<IImageService>().GetImageById(result.Id).IsSuccess);
        }
    }

    [Fact]
    public async Task SchickSettingsAreSavedOnlyWhenTheServiceAnswersAtTheNewUrl()
    {
        await using var sensor = SensorService.Start();
        await using var service = RunningService.Start("--schick", sensor.Url);
        await using var hub = await service.ConnectHubAsync();
        var settingsService = service.Get<ISettingsService>();
        // While enabled, both devices from devices.json are listed, including the one without a
        // sensor.
        var whileOn = await hub.InvokeAsync<AvailableDevices>("GetDevices");
        var refused = await settingsService.Save(new SchickSettings { Enabled = true, BaseUrl = DeadUrl });
        var settings = settingsService.GetSchickSettings();
        settings.Enabled = false;
        await settingsService.Save(settings);
        // After Enabled is saved as false, GetDevices lists no device of DriverType.Schick.
        var whileOff = await hub.InvokeAsync<AvailableDevices>("GetDevices");

        Assert.Equal(["Schick 33", "No sensor"], whileOn.Devices.Where(d => d.DriverType == DriverType.Schick).Select(d => d.Name));
        Assert.True(refused.IsFailed);
        Assert.Equal(sensor.Url, settings.BaseUrl);
        Assert.DoesNotContain(whileOff.Devices, d => d.DriverType == DriverType.Schick);
    }

    [Fact]
    public async Task StartRefusesADeviceWithoutASensor()
    {
        await using var sensor = SensorService.Start();
        await using var service = RunningService.Start("--schick", sensor.Url);

        var result = await service.Get<IDeviceService>().StartDeviceAsync(DriverType.Schick, "No sensor");

        Assert.True(result.IsFailed);
        // A refused start must not leave an acquisition session behind on the sensor service.
        Assert.Empty(await sensor.Client.GetAcquisitionSessions());
    }

    [Fact]
    public async Task StartFreesTheDeviceFromThisServicesEarlierSessionAndStopDeletesItsOwn()
    {
        await using var sensor = SensorService.Start();
        await using var service = RunningService.Start("--schick", sensor.Url);
        var devices = service.Get<IDeviceService>();
        // Creates a session on schick-1 under a client name, as if the app had left it there from
        // an earlier run.
        var earlier = await sensor.Client.CreateAcquisitionSession(new AcquisitionSessionInfo
            { DeviceId = "schick-1", ClientName = "Pelletec Imaging Service" });

        Assert.True((await devices.StartDeviceAsync(DriverType.Schick, "Schick 33")).IsSuccess);
        // Exactly one session remains and it is not the earlier one, so the start deleted that
        // session and created its own.
        Assert.NotEqual(earlier.SessionId, Assert.Single(await sensor.Client.GetAcquisitionSessions()).SessionId);
        await devices.StopDeviceAsync();
        // After the stop the device is Available again, so the service's own session was deleted.
        Assert.Equal(DeviceStatus.Available, (await sensor.Client.GetDevice("schick-1")).Status);
    }

    [Fact]
    public async Task ExposureGoesThroughTheSensorFamilysFilterOnlyWhileItIsEnabled()
    {
        await using var sensor = SensorService.Start();
        await using var service = RunningService.Start("--schick", sensor.Url);
        var devices = service.Get<IDeviceService>();
        // This subscribes directly to IDeviceService.ImageCaptured, bypassing the hub, to get the
        // raw Mat.
        var images = new Received<Mat>(handler => devices.ImageCaptured += e => handler(e.Image));
        await devices.StartDeviceAsync(DriverType.Schick, "Schick 33");

        var settings = service.Get<ISettingsService>().GetSchickSettings();
        foreach (var enabled in new[] { true, false })
        {
            // schick-1's sensor family is Supreme in devices.json, which is what this setting
            // applies to.
            settings.SupremeFilterEnabled = enabled;
            await service.Get<ISettingsService>().Save(settings);
            using var exposure = Noise(40);
            sensor.Expose(exposure);
            using var image = await images.Next(20);
            // Cv2.Norm of two arrays is the L2 norm of their difference. It is above 0 only if
            // some pixel changed, so the image must differ from the exposure exactly when the
            // filter is on.
            Assert.Equal(enabled, Cv2.Norm(image, exposure) > 0);
        }
    }

    [Fact]
    public async Task LosingTheServiceRaisesTheConnectionErrorAndEndsTheSession()
    {
        // No await using here, because the sensor service is disposed in the middle of the test.
        var sensor = SensorService.Start();
        await using var service = RunningService.Start("--schick", sensor.Url);
        var devices = service.Get<IDeviceService>();
        var statuses = new Received<CaptureStatusEventArgs>(handler => devices.CaptureStatusChanged += handler);
        await devices.StartDeviceAsync(DriverType.Schick, "Schick 33");

        CaptureStatusEventArgs status;
        // Skips earlier states until Capturing, so the connection is cut only after the session is
        // running.
        while ((status = await statuses.Next(20)).State != CaptureState.Capturing) { }
        await sensor.DisposeAsync();
        while ((status = await statuses.Next(20)).State != CaptureState.Error) { }
        Assert.StartsWith("Connection to the Sirona Intraoral Sensor Service has been lost", status.Message);
        // The state right after Error must be Finished, with nothing in between.
        Assert.Equal(CaptureState.Finished, (await statuses.Next(20)).State);
    }

    private static Mat Noise(int width)
    {
        // 30 rows by width columns, 8-bit single channel. Randu fills it with uniform values in
        // [0, 255), so each call gives a different image.
        var image = new Mat(30, width, MatType.CV_8UC1);
        Cv2.Randu(image, 0, 255);
        return image;
    }

    /// <summary>The sensor service stand-in, in process, on a free port, with its devices in a folder of its own.</summary>
    private sealed class SensorService : WebApplicationFactory<Sirona::Program>
    {
        /// <summary>
        /// The N format gives 32 hex digits with no hyphens, so each instance's folder name is
        /// unique.
        /// </summary>
        private readonly string _folder = Directory.CreateDirectory(Path.Combine(RunningService.DataRoot, "Sirona", Guid.NewGuid().ToString("N"))).FullName;

        public string Url { get; private set; } = "";
        public ISchickModalityClient Client { get; private set; } = null!;

        public static SensorService Start()
        {
            var sensor = new SensorService();
            var devicesFile = Path.Combine(sensor._folder, "devices.json");
            // schick-1, "Schick 33", has a Supreme sensor and schick-2, "No sensor", has none.
            // exposureFolder names a subfolder of this folder, and Expose writes to it.
            File.WriteAllText(devicesFile, """
                { "devices": [
                  { "deviceId": "schick-1", "name": "Schick 33", "sensor": { "family": "Supreme" }, "exposureFolder": "schick-1" },
                  { "deviceId": "schick-2", "name": "No sensor", "sensor": null, "exposureFolder": "schick-2" } ] }
                """);
            // Set before StartServer so the sensor service finds the file at startup. The variable
            // is process-wide, so it must be set for each sensor service before that service
            // starts.
            Environment.SetEnvironmentVariable("SIRONA_DEVICES_FILE", devicesFile);
            // UseKestrel makes the factory listen on a real socket instead of an in-memory server,
            // so the app can reach the sensor service by URL.
            sensor.UseKestrel();
            sensor.StartServer();
            // Read after the server has started, because the bound address, including its port, is
            // known only then.
            sensor.Url = sensor.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
            // A separate client, so tests can inspect sessions and devices on the sensor service
            // without going through the app.
            sensor.Client = new SchickModalityClient(new HttpClient());
            sensor.Client.SetBaseUrl(sensor.Url);
            return sensor;
        }

        protected override void ConfigureWebHost(IWebHostBuilder builder) => builder.ConfigureLogging(logging => logging.ClearProviders());

        /// <summary>
        /// Each exposure gets a new GUID file name in schick-1's folder, so no earlier file is
        /// overwritten.
        /// </summary>
        public void Expose(Mat image) => image.SaveImage(Path.Combine(_folder, "schick-1", Guid.NewGuid() + ".png"));
    }
}
