/*
 * Runs the TWAIN capture and scan flows with --twain host, so the service reaches the sources
 * through TwainHost. ScanTests.TwainSource builds the source folders. Each test waits until its
 * source is listed before the first call.
 */
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using RenveLio.Models.Enums;
using RenveLio.Models.Input;
using RenveLio.Models.Output;

namespace RenveLio.Tests;

/// <summary>
/// TWAIN out of process: the service reaches the sources through TwainHost.
/// </summary>
public class TwainHostTests
{
    [Fact]
    public async Task LiveCaptureThroughTheHostStartsAgainAfterAStop()
    {
        // Two pages are present at the start, so the first two results come from them.
        var folder = ScanTests.TwainSource("Host Live", 2);
        await using var service = RunningService.Start("--twain", "host");
        await using var hub = await service.ConnectHubAsync();
        await RunningService.DeviceListed(hub, DriverType.Twain, "Host Live");
        var images = new Received<ImageCaptureResult>(hub, "OnImageResult");
        var patient = new CaptureInfo { FirstName = "Hal", LastName = "Host", DateOfBirth = new DateTime(1975, 5, 6), MountLayout = "Grid", CaptureApp = CaptureApp.Portal };

        await hub.InvokeAsync<JsonElement>("StartCapturing", DriverType.Twain, "Host Live", patient);
        var first = await images.Next(5);
        var second = await images.Next(5);
        await hub.InvokeAsync<JsonElement>("StopCapturing");
        // A third page is dropped only after the stop. A result from the restarted session must
        // therefore come from a page that arrived after the restart.
        TestImages.Drop(folder, "after-stop.png", TestImages.Gradient(sixteenBit: false));
        await hub.InvokeAsync<JsonElement>("StartCapturing", DriverType.Twain, "Host Live", patient);
        var third = await images.Next(5);

        Assert.All([first, second, third], image => Assert.Equal("Host Live", image.DeviceName));
    }

    [Fact]
    public async Task ScanThroughTheHostFillsTheBuffer()
    {
        ScanTests.TwainSource("Host Scanner", 2);
        await using var service = RunningService.Start("--twain", "host");
        await using var hub = await service.ConnectHubAsync();
        await RunningService.DeviceListed(hub, DriverType.Twain, "Host Scanner");

        var reply = await hub.InvokeAsync<JsonElement>("AcquireImage", DriverType.Twain, "Host Scanner", new AcquireImageConfig());

        Assert.Equal(2, reply.GetProperty("data").GetProperty("imageCount").GetInt32());
        // Two pages give two buffer files named Scan-0 and Scan-1. Order() is needed because
        // Directory.GetFiles returns names in no set order.
        Assert.Equal(["Scan-0.jpeg", "Scan-1.jpeg"], Directory.GetFiles(AppConstants.SCAN_BUFFER_FOLDER).Select(Path.GetFileName).Order());
    }
}
