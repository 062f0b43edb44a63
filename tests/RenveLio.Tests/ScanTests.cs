/*
 * Tests scanning into the image buffer and live TWAIN capture against a service started fresh in
 * each test. TwainSource builds a source folder of PNG pages, and StartInProcess starts the
 * service with TWAIN in process, connects to the hub and waits for that source to be listed. Scan
 * tests call the hub's AcquireImage, then read the reply's data.imageCount or first error message
 * and check the scan buffer folder or the HTTP buffer endpoints. Live tests listen for pushed
 * images and capture states and wait for a given state before the next step.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.SignalR.Client;
using OpenCvSharp;
using RenveLio.Models.Enums;
using RenveLio.Models.Events;
using RenveLio.Models.Input;
using RenveLio.Models.Output;
using RenveLio.Services;

namespace RenveLio.Tests;

/// <summary>
/// Scanning into the buffer and TWAIN capture, with TWAIN in process.
/// </summary>
public class ScanTests
{
    /// <summary>
    /// Creates the folder DataRoot/TwainSources/name and writes page-0.png up to page-(pages-1).png
    /// into it, each an 8-bit colour gradient. With pages = 0 only the empty folder is made, which
    /// gives a listed source with nothing to transfer. The folder is returned so that a test can
    /// drop more pages while a capture runs.
    /// </summary>
    internal static string TwainSource(string name, int pages)
    {
        var folder = Path.Combine(RunningService.DataRoot, "TwainSources", name);
        Directory.CreateDirectory(folder);
        for (var page = 0; page < pages; page++)
        {
            TestImages.Drop(folder, $"page-{page}.png", TestImages.Gradient(sixteenBit: false));
        }
        return folder;
    }

    private static async Task<(RunningService, HubConnection)> StartInProcess(string source)
    {
        var service = RunningService.Start("--twain", "in-process");
        var hub = await service.ConnectHubAsync();
        // Returns only after the hub lists the source, so the test's first call goes to a device
        // the service already has.
        await RunningService.DeviceListed(hub, DriverType.Twain, source);
        return (service, hub);
    }

    /// <summary>
    /// JsonElement.GetProperty throws KeyNotFoundException if data or imageCount is missing, so a
    /// reply of the wrong shape fails the test here.
    /// </summary>
    private static int PageCount(JsonElement reply) => reply.GetProperty("data").GetProperty("imageCount").GetInt32();

    /// <summary>
    /// Reads only the first entry of the errors array. The ! suppresses the nullable warning and
    /// does not check the message for null.
    /// </summary>
    private static string Error(JsonElement reply) => reply.GetProperty("errors")[0].GetProperty("message").GetString()!;

    [Fact]
    public async Task TwainScanPutsEachPageInTheBuffer()
    {
        TwainSource("Scanner T", 2);
        var (service, hub) = await StartInProcess("Scanner T");
        await using var _ = service;
        await using var __ = hub;

        var reply = await hub.InvokeAsync<JsonElement>("AcquireImage", DriverType.Twain, "Scanner T", new AcquireImageConfig());

        Assert.Equal(2, PageCount(reply));
        // Order() sorts the names because Directory.GetFiles promises no order. With two pages the
        // buffer holds JPEGs named by zero-based index: Scan-0 and Scan-1.
        Assert.Equal(["Scan-0.jpeg", "Scan-1.jpeg"], Directory.GetFiles(AppConstants.SCAN_BUFFER_FOLDER).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task TwainScanFailsForAnUnknownSourceAndASourceWithoutPages()
    {
        // This source is listed but has no pages, so it can be found but yields nothing.
        TwainSource("Empty T", 0);
        var (service, hub) = await StartInProcess("Empty T");
        await using var _ = service;
        await using var __ = hub;

        var unknown = await hub.InvokeAsync<JsonElement>("AcquireImage", DriverType.Twain, "No Such Source", new AcquireImageConfig());
        var empty = await hub.InvokeAsync<JsonElement>("AcquireImage", DriverType.Twain, "Empty T", new AcquireImageConfig());

        // The two failures give different messages. An unlisted name reports "could not be found",
        // while a listed source without pages reports that no images were captured.
        Assert.Equal("No Such Source could not be found. Try refreshing devices.", Error(unknown));
        Assert.Equal("No images were captured from the device.", Error(empty));
    }

    [Fact]
    public async Task WiaScanLeavesBlankPagesOut()
    {
        var scanner = Path.Combine(RunningService.DataRoot, "WiaDevices", "Scanner W");
        TestImages.Drop(scanner, "1.png", TestImages.Gradient(sixteenBit: false));
        // An all-white 8-bit colour page with 48 rows and 64 columns, the same size as the default
        // gradient, so it differs from the other two pages only in content. Three pages go in and
        // two are expected out.
        TestImages.Drop(scanner, "2.png", new Mat(48, 64, MatType.CV_8UC3, Scalar.All(255)));
        TestImages.Drop(scanner, "3.png", TestImages.Gradient(sixteenBit: false));
        await using var service = RunningService.Start();
        await using var hub = await service.ConnectHubAsync();

        var reply = await hub.InvokeAsync<JsonElement>("AcquireImage", DriverType.Wia, "Scanner W", new AcquireImageConfig());

        Assert.Equal(2, PageCount(reply));
        Assert.Equal(2, Directory.GetFiles(AppConstants.SCAN_BUFFER_FOLDER).Length);
    }

    [Fact]
    public async Task BufferServesPagesByIndexOrAllAsOnePdfUntilCleared()
    {
        var scanner = Path.Combine(RunningService.DataRoot, "WiaDevices", "Scanner B");
        // The pages have different widths, 64 and 80, so each page the buffer returns can be
        // identified by its decoded width.
        TestImages.Drop(scanner, "1.png", TestImages.Gradient(64, 48, sixteenBit: false));
        TestImages.Drop(scanner, "2.png", TestImages.Gradient(80, 60, sixteenBit: false));
        await using var service = RunningService.Start();
        await using var hub = await service.ConnectHubAsync();
        await hub.InvokeAsync<JsonElement>("AcquireImage", DriverType.Wia, "Scanner B", new AcquireImageConfig());

        var first = await service.Http.GetAsync("/images/buffer");
        var second = await service.Http.GetByteArrayAsync("/images/buffer?imageIndex=1");
        // Index 2 is one past the two buffered pages and must give 404.
        var missing = await service.Http.GetAsync("/images/buffer?imageIndex=2");
        // Latin1 maps each byte to exactly one char. The binary PDF therefore survives as a string
        // for StartsWith and the MediaBox regex.
        var pdf = Encoding.Latin1.GetString(await service.Http.GetByteArrayAsync("/images/buffer?bufferOutputType=PDF"));
        await hub.InvokeAsync<JsonElement>("ClearImageBuffer");
        var cleared = await service.Http.GetAsync("/images/buffer");

        Assert.Equal("image/jpeg", first.Content.Headers.ContentType?.MediaType);
        Assert.Equal(64, Cv2.ImDecode(await first.Content.ReadAsByteArrayAsync(), ImreadModes.Unchanged).Width);
        Assert.Equal(80, Cv2.ImDecode(second, ImreadModes.Unchanged).Width);
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        Assert.StartsWith("%PDF", pdf);
        // Each PDF page's MediaBox is the pixel width and height of its image, in buffer order:
        // 64x48 and then 80x60.
        Assert.Equal(["64 48", "80 60"], Regex.Matches(pdf, @"/MediaBox \[0 0 (\d+ \d+)\]").Select(m => m.Groups[1].Value));
        // After ClearImageBuffer the endpoint gives 404 even without an index.
        Assert.Equal(HttpStatusCode.NotFound, cleared.StatusCode);
    }

    [Fact]
    public async Task TwainLiveCaptureStoresPagesAsTheyArriveUntilStopped()
    {
        // The source starts empty, so nothing is transferred until the test drops a page.
        var folder = TwainSource("Live T", 0);
        var (service, hub) = await StartInProcess("Live T");
        await using var _ = service;
        await using var __ = hub;
        var images = new Received<ImageCaptureResult>(hub, "OnImageResult");
        var statuses = new Received<CaptureStatusEventArgs>(hub, "OnCaptureStatus");
        var patient = new CaptureInfo { FirstName = "Tom", LastName = "Twain", DateOfBirth = new DateTime(1980, 3, 4), MountLayout = "Grid", CaptureApp = CaptureApp.Portal };

        await hub.InvokeAsync<JsonElement>("StartCapturing", DriverType.Twain, "Live T", patient);
        // The page is dropped only after the Ready state, so that it arrives while the session is
        // already watching.
        await statuses.WaitFor(s => s.State == CaptureState.Ready);
        TestImages.Drop(folder, "arrived.png", TestImages.Gradient(sixteenBit: false));
        var image = await images.Next();
        await statuses.WaitFor(s => s.State == CaptureState.Capturing);
        await hub.InvokeAsync<JsonElement>("StopCapturing");
        await statuses.WaitFor(s => s.State == CaptureState.Finished);

        Assert.Equal("Live T", image.DeviceName);
        // The folder is empty afterwards, so the captured page has been taken out of the source
        // folder rather than copied.
        Assert.Empty(Directory.GetFiles(folder));
    }

    [Fact]
    public async Task AutoDisablingSourceFinishesOnceItsPagesAreTransferred()
    {
        TwainSource("Test CS Intraoral Camera", 1);
        var (service, hub) = await StartInProcess("Test CS Intraoral Camera");
        await using var _ = service;
        await using var __ = hub;
        var images = new Received<ImageCaptureResult>(hub, "OnImageResult");
        var statuses = new Received<CaptureStatusEventArgs>(hub, "OnCaptureStatus");
        var patient = new CaptureInfo { FirstName = "Cam", LastName = "Era", DateOfBirth = new DateTime(1970, 1, 1), MountLayout = "Grid", CaptureApp = CaptureApp.Portal };

        await hub.InvokeAsync<JsonElement>("StartCapturing", DriverType.Twain, "Test CS Intraoral Camera", patient);
        // No StopCapturing is sent. Reaching Finished after the single page shows that the session
        // ends by itself for this source.
        await images.Next();
        await statuses.WaitFor(s => s.State == CaptureState.Finished);
    }

    [Fact]
    public async Task WiaDeviceCanOnlyScan()
    {
        // No pages are dropped, because the test only expects StartCapturing to be refused for a
        // WIA device.
        Directory.CreateDirectory(Path.Combine(RunningService.DataRoot, "WiaDevices", "Scanner L"));
        await using var service = RunningService.Start();
        await using var hub = await service.ConnectHubAsync();
        var patient = new CaptureInfo { FirstName = "Wia", LastName = "Scan", DateOfBirth = new DateTime(1990, 1, 1), MountLayout = "Grid", CaptureApp = CaptureApp.Portal };

        // The invoke's reply is not checked; the refusal is found only in the log line below.
        await hub.InvokeAsync<JsonElement>("StartCapturing", DriverType.Wia, "Scanner L", patient);

        // The hub's session starts in the background; its failure is logged as one.
        await RunningService.Until(() => RunningService.LogLines("failed to start: Device Scanner L can only be used as a scanner.") > 0);
    }
}
