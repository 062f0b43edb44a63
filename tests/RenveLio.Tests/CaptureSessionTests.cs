/*
 * Runs capture sessions end to end through the imaging hub against a service started with the
 * sensor driver switched on, then checks what was stored by querying the /images search. A sensor
 * is a prepared working folder. After the hub reports Ready, an image file dropped into its
 * exposures subfolder is picked up by the detector's 200 ms poll, pushed to the client as
 * OnImageResult and saved. Each test attaches its Received collectors before calling
 * StartCapturing, so no pushed status or image is missed.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using RenveLio.Models.Enums;
using RenveLio.Models.Events;
using RenveLio.Models.Input;
using RenveLio.Integrations;
using RenveLio.Models.Output;

namespace RenveLio.Tests;

public class CaptureSessionTests
{
    /// <summary>
    /// Every session built here shares the same names, layout and app, so tests tell their stored
    /// records apart only by patientId.
    /// </summary>
    private static CaptureInfo Patient(int patientId) => new()
    {
        FirstName = "Ada",
        LastName = "Lovelace",
        DateOfBirth = new DateTime(1990, 1, 2),
        MountLayout = "4 BW",
        CaptureApp = CaptureApp.Portal,
        PatientId = patientId
    };

    [Fact]
    public async Task NanoPixExposureIsStoredForThePatientAndPushedToTheConnection()
    {
        var sensor = TestImages.NanoPixSensor("Sensor P");
        await using var service = RunningService.Start("--nanopix", "on");
        await using var hub = await service.ConnectHubAsync();
        // Each collector has its own queue, so waiting on statuses never consumes images. The
        // Capturing status can be read after the image even if it arrived first.
        var images = new Received<ImageCaptureResult>(hub, "OnImageResult");
        var statuses = new Received<CaptureStatusEventArgs>(hub, "OnCaptureStatus");

        var reply = await hub.InvokeAsync<JsonElement>("StartCapturing", DriverType.NanoPix, "Sensor P", Patient(4101));
        // WaitFor throws away earlier statuses until Ready, so the exposure is dropped only once
        // the session is open.
        await statuses.WaitFor(s => s.State == CaptureState.Ready);
        // While connected, the detector polls this folder every 200 ms, hands each file over as an
        // exposure and then deletes it.
        TestImages.Drop(Path.Combine(sensor, "exposures"));
        var image = await images.Next();
        await statuses.WaitFor(s => s.State == CaptureState.Capturing);
        await hub.InvokeAsync<JsonElement>("StopCapturing");
        await statuses.WaitFor(s => s.State == CaptureState.Finished);

        // A reply without an errors property is a success.
        Assert.False(reply.TryGetProperty("errors", out _));
        Assert.Equal("Sensor P", image.DeviceName);
        Assert.Equal("image/png", (await service.Http.GetAsync(image.Url)).Content.Headers.ContentType?.MediaType);
        // Searching by the patient id returns the stored session, carrying the names and layout
        // from Patient(4101).
        var session = Assert.Single((await service.Http.GetFromJsonAsync<SuccessResponse<List<CaptureSessionSearchResult>>>("/images?patientId=4101"))!.Data);
        Assert.Equal(("Ada", "Lovelace", "4 BW"), (session.FirstName, session.LastName, session.MountLayout));
        Assert.Equal(image.Id, Assert.Single(session.Images).Id);
    }

    [Fact]
    public async Task StartingAgainReplacesTheSessionAndADroppedConnectionEndsIt()
    {
        var sensor = TestImages.NanoPixSensor("Sensor R");
        await using var service = RunningService.Start("--nanopix", "on");
        // The hub is not disposed by using, because the test drops the connection itself further
        // down.
        var hub = await service.ConnectHubAsync();
        var images = new Received<ImageCaptureResult>(hub, "OnImageResult");
        var statuses = new Received<CaptureStatusEventArgs>(hub, "OnCaptureStatus");

        await hub.InvokeAsync<JsonElement>("StartCapturing", DriverType.NanoPix, "Sensor R", Patient(4201));
        await statuses.WaitFor(s => s.State == CaptureState.Ready);
        // A second StartCapturing on the same connection first ends the running session (Finished)
        // and then opens the new one (Ready), in that order.
        await hub.InvokeAsync<JsonElement>("StartCapturing", DriverType.NanoPix, "Sensor R", Patient(4202));
        await statuses.WaitFor(s => s.State == CaptureState.Finished);
        await statuses.WaitFor(s => s.State == CaptureState.Ready);
        TestImages.Drop(Path.Combine(sensor, "exposures"));
        var image = await images.Next();
        // Dropping the connection has to end capture by itself. The test polls IsCapturing,
        // because it can no longer receive statuses.
        await hub.DisposeAsync();

        var nanoPix = service.Get<IEnumerable<IDeviceIntegration>>().Single(i => i.DriverType == DriverType.NanoPix);
        await RunningService.Until(() => !nanoPix.IsCapturing);
        var sessions = await service.Http.GetFromJsonAsync<SuccessResponse<List<CaptureSessionSearchResult>>>("/images?lastName=Lovelace");
        // Other tests store under the same last name, so only this test's two patient ids are
        // kept. Patient 4201 got no exposure, so nothing is stored for it.
        var stored = sessions!.Data.Where(s => s.PatientId is 4201 or 4202).ToList();
        Assert.Equal(4202, Assert.Single(stored).PatientId);
        Assert.Equal(image.Id, Assert.Single(stored[0].Images).Id);
    }

    [Fact]
    public async Task CalibrationImageIsStoredUnderTheCalibrationNameAndMarkedUploaded()
    {
        var sensor = TestImages.NanoPixSensor("Sensor C");
        await using var service = RunningService.Start("--nanopix", "on");
        await using var hub = await service.ConnectHubAsync();
        var images = new Received<ImageCaptureResult>(hub, "OnImageResult");
        var statuses = new Received<CaptureStatusEventArgs>(hub, "OnCaptureStatus");

        // A null patient makes this a calibration capture, which is found below under the device
        // name as last name.
        await hub.InvokeAsync<JsonElement>("StartCapturing", DriverType.NanoPix, "Sensor C", null);
        await statuses.WaitFor(s => s.State == CaptureState.Ready);
        TestImages.Drop(Path.Combine(sensor, "exposures"));
        var image = await images.Next();

        var byDefault = await service.Http.GetFromJsonAsync<SuccessResponse<List<CaptureSessionSearchResult>>>("/images?lastName=Sensor C");
        var calibration = await service.Http.GetFromJsonAsync<SuccessResponse<List<CaptureSessionSearchResult>>>(
            "/images?lastName=Sensor C&includeCalibration=true&includeUploaded=true");
        // The default search hides both calibration and uploaded images. This image is both, so it
        // shows only when both flags are set.
        Assert.Empty(byDefault!.Data);
        var session = Assert.Single(calibration!.Data);
        Assert.Equal(CaptureSessionCriteria.CalibrationFirstName, session.FirstName);
        Assert.True(Assert.Single(session.Images, i => i.Id == image.Id).IsUploaded);
    }

    [Fact]
    public async Task HubRepliesCarryTheirErrorsOrSuccess()
    {
        // Started without the sensor switch. AcquireImage for that driver type still comes back as
        // a reply carrying an error.
        await using var service = RunningService.Start();
        await using var hub = await service.ConnectHubAsync();

        var failed = await hub.InvokeAsync<JsonElement>("AcquireImage", DriverType.NanoPix, "any", new AcquireImageConfig());
        var cleared = await hub.InvokeAsync<JsonElement>("ClearImageBuffer");

        // Errors arrive as an array of objects with a message. A successful reply is an object
        // without errors.
        Assert.Equal("NanoPix does not support scanning.", failed.GetProperty("errors")[0].GetProperty("message").GetString());
        Assert.Equal(JsonValueKind.Object, cleared.ValueKind);
        Assert.False(cleared.TryGetProperty("errors", out _));
    }
}
