/*
 * Exercises image storage and retrieval. Images are seeded straight through IImageRepository or
 * IImageService, then read back through the /images HTTP endpoints. The tests cover search,
 * adjusted downloads, upload marking, the offline capture launch and layout migration. All tests
 * share one data folder for the run, so each seeds under a last name of its own and searches by it
 * to see only its own images. Search returns sessions that group images. The helpers flatten these
 * into image ids where only membership matters.
 */
using System.Net;
using System.Net.Http.Json;
using OpenCvSharp;
using RenveLio.Entities;
using RenveLio.Models.Enums;
using RenveLio.Models.Input;
using RenveLio.Models.Output;
using RenveLio.Repositories;
using RenveLio.Services;
using RenveLio.ValueObjects;

namespace RenveLio.Tests;

public class ImageStoreTests
{
    /// <summary>
    /// Encodes the given image as PNG, or by default a gradient width wide and three quarters as
    /// high (64 gives 64×48, 640 gives 640×480), and stores it with this metadata. The metadata
    /// size stays 64×48 whatever is encoded. Returns the new image id.
    /// </summary>
    private static string Seed(RunningService service, string lastName, DateTime? at = null, int? patientId = null,
        int? mountId = null, string firstName = "Grace", string layout = "Grid", bool uploaded = false, int width = 64, Mat? image = null)
    {
        Cv2.ImEncode(".png", image ?? TestImages.Gradient(width, width * 3 / 4, sixteenBit: false), out var png);
        return service.Get<IImageRepository>().AddImage(new MemoryStream(png), new ImageMetadata
        {
            DateTime = at ?? DateTime.Now,
            FileName = "seeded.png",
            MimeType = "image/png",
            Width = 64,
            Height = 48,
            CaptureApp = CaptureApp.Portal,
            Uploaded = uploaded,
            PatientId = patientId,
            MountId = mountId,
            FirstName = firstName,
            LastName = lastName,
            DateOfBirth = new DateTime(1985, 5, 6),
            MountLayout = layout,
            DeviceName = "Seeder"
        });
    }

    private static async Task<List<CaptureSessionSearchResult>> Search(RunningService service, string query)
        => (await service.Http.GetFromJsonAsync<SuccessResponse<List<CaptureSessionSearchResult>>>("/images?" + query))!.Data;

    /// <summary>
    /// Gathers every image of every returned session into one set of ids.
    /// </summary>
    private static async Task<HashSet<string>> Ids(RunningService service, string query)
        => (await Search(service, query)).SelectMany(s => s.Images).Select(i => i.Id).ToHashSet();

    [Fact]
    public async Task SearchGroupsSessionsByMountThenPatientThenName()
    {
        await using var service = RunningService.Start();
        // Mount id groups first: these two share 5001 despite different patients and layouts, and
        // form one session of 2.
        Seed(service, "Grouped", patientId: 1, mountId: 5001);
        Seed(service, "Grouped", patientId: 2, mountId: 5001, layout: "Pano");
        // Without a mount, patient 5002's images split by layout into two Grid and one Pano.
        Seed(service, "Grouped", patientId: 5002);
        Seed(service, "Grouped", patientId: 5002);
        Seed(service, "Grouped", patientId: 5002, layout: "Pano");
        // With no ids at all, the last two group by name into one session of 2. This gives [2, 2,
        // 1, 2] below.
        Seed(service, "Grouped");
        Seed(service, "Grouped");

        var sessions = await Search(service, "lastName=Grouped");

        Assert.Equal([2, 2, 1, 2], new[]
        {
            sessions.Single(s => s.MountId == 5001).Images.Count,
            sessions.Single(s => s.MountId == null && s.PatientId == 5002 && s.MountLayout == "Grid").Images.Count,
            sessions.Single(s => s.MountId == null && s.PatientId == 5002 && s.MountLayout == "Pano").Images.Count,
            sessions.Single(s => s.PatientId == null).Images.Count
        });
    }

    [Fact]
    public async Task SearchFiltersByIdsNamesDatesAndFlags()
    {
        await using var service = RunningService.Start();
        // The first three seeds fall on consecutive days starting three days back: day 10:00,
        // day+1 09:00, day+2 08:00. The uploaded and calibration seeds are dated now.
        var day = DateTime.Today.AddDays(-3);
        var patient = Seed(service, "Filterson", day.AddHours(10), patientId: 5101);
        var mount = Seed(service, "Filterberg", day.AddDays(1).AddHours(9), mountId: 5102);
        var later = Seed(service, "Filterson", day.AddDays(2).AddHours(8), firstName: "Grace Two");
        var uploaded = Seed(service, "Filterson", uploaded: true);
        var calibration = Seed(service, "Filterson", firstName: CaptureSessionCriteria.CalibrationFirstName);

        Assert.Equal([patient], await Ids(service, "patientId=5101"));
        Assert.Equal([mount], await Ids(service, "mountId=5102"));
        // Uploaded and calibration images are left out by default, so the exact name matches only
        // two.
        Assert.Equal([patient, later], await Ids(service, "lastName=Filterson"));
        // The trailing * makes this a prefix match, which brings in the second last name.
        Assert.Equal([patient, mount, later], await Ids(service, "lastName=Filter*"));
        Assert.Equal([later], await Ids(service, "lastName=Filter*&firstName=Grace T*"));
        Assert.Equal([mount], await Ids(service, $"lastName=Filter*&dateTime={day.AddDays(1):yyyy-MM-dd}&dateFilterType=On"));
        // After and Before are measured against day+1. After includes that day itself (mount and
        // later), and Before excludes it (patient). The uploaded and calibration seeds, dated
        // today, also fall after it but stay hidden by default.
        Assert.Equal([mount, later], await Ids(service, $"lastName=Filter*&dateTime={day.AddDays(1):yyyy-MM-dd}&dateFilterType=After"));
        Assert.Equal([patient], await Ids(service, $"lastName=Filter*&dateTime={day.AddDays(1):yyyy-MM-dd}&dateFilterType=Before"));
        // Contains rather than Equal, since these searches also return the seeds without the flag.
        Assert.Contains(uploaded, await Ids(service, "lastName=Filterson&includeUploaded=true"));
        Assert.Contains(calibration, await Ids(service, "lastName=Filterson&includeCalibration=true"));
    }

    [Fact]
    public async Task ImageIsServedAsStoredOrAdjusted()
    {
        await using var service = RunningService.Start();
        // Seeded 640 wide, so the stored PNG is 640×480.
        var id = Seed(service, "Adjusted", width: 640);

        async Task<Mat> Get(string query) => Cv2.ImDecode(await service.Http.GetByteArrayAsync($"/images/{id}?{query}"), ImreadModes.Unchanged);
        // The is var pattern always matches; it only names the size for the tuple.
        async Task<(int, int)> Size(string query) => (await Get(query)).Size() is var size ? (size.Width, size.Height) : default;

        using var stored = await Get("");
        Assert.Equal(3, stored.Channels());
        Assert.Equal((640, 480), (stored.Width, stored.Height));
        // Explicit width and height, and scale=50, both halve 640×480. rotate=90 swaps the sides.
        Assert.Equal((320, 240), await Size("width=320&height=240"));
        Assert.Equal((320, 240), await Size("scale=50"));
        Assert.Equal((480, 640), await Size("rotate=90"));
        using var flipped = await Get("flipHorizontal=true");
        // The first channel is expected to rise from left to right in the stored image, so after a
        // horizontal flip the left edge is brighter than the right.
        Assert.True(flipped.At<Vec3b>(0, 0).Item0 > flipped.At<Vec3b>(0, 639).Item0);
        using var grey = await Get("grayscale=true");
        Assert.Equal(1, grey.Channels());
        using var sharpened = await Get("grayscale=true&sharpen=80&denoise=40");
        // A non-zero Norm against the plain greyscale output shows that sharpen and denoise
        // changed pixels.
        Assert.NotEqual(0, Cv2.Norm(grey, sharpened));
        using var gamma = await Get("gamma=2");
        Assert.NotEqual(0, Cv2.Norm(stored, gamma));
    }

    [Fact]
    public async Task SharpeningLiftsEdges()
    {
        await using var service = RunningService.Start();
        // A step edge: columns 0 to 99 at 60, columns 100 to 199 at 180.
        using var step = new Mat(200, 200, MatType.CV_8UC1, Scalar.All(60));
        step.ColRange(100, 200).SetTo(Scalar.All(180));
        var id = Seed(service, "Sharpened", image: step);

        using var sharpened = Cv2.ImDecode(await service.Http.GetByteArrayAsync($"/images/{id}?sharpen=100"), ImreadModes.Unchanged);

        // Sharpening has to overshoot on the bright side of the edge. The right half must peak
        // above 230, more than 50 over its 180 plateau.
        sharpened.ColRange(100, 200).MinMaxLoc(out double _, out double peak);
        Assert.True(peak > 230, $"The edge peaks at {peak}.");
    }

    [Fact]
    public async Task NanoPixGammaIsDoubledOnlyWhileOptimizeContrastIsOn()
    {
        await using var service = RunningService.Start();
        var images = service.Get<IImageService>();
        var patient = new CaptureInfo { FirstName = "Gamma", LastName = "Ray", DateOfBirth = DateTime.Today, MountLayout = "Grid", CaptureApp = CaptureApp.Portal };
        // The same gradient is stored once per driver type through IImageService, so each image
        // records its device's driver type.
        var nanoPix = images.AddImage(TestImages.Gradient(sixteenBit: false), new DeviceInfo { Name = "N", DriverType = DriverType.NanoPix }, patient).Value.Id;
        var twain = images.AddImage(TestImages.Gradient(sixteenBit: false), new DeviceInfo { Name = "T", DriverType = DriverType.Twain }, patient).Value.Id;

        async Task<byte[]> Get(string id, double gamma) => await service.Http.GetByteArrayAsync($"/images/{id}?gamma={gamma}");

        await service.Get<ISettingsService>().Save(new NanoPixSettings { OptimizeContrast = true });
        // With OptimizeContrast on, gamma 2 on the sensor image encodes byte for byte like gamma 4
        // on the TWAIN image. With it off, the two match at the same gamma.
        Assert.Equal(await Get(twain, 4), await Get(nanoPix, 2));
        await service.Get<ISettingsService>().Save(new NanoPixSettings { OptimizeContrast = false });
        Assert.Equal(await Get(twain, 2), await Get(nanoPix, 2));
    }

    [Fact]
    public async Task UnknownImageIsNotFoundAndInvalidAdjustmentsAreRefused()
    {
        await using var service = RunningService.Start();
        var id = Seed(service, "Refused");

        Assert.Equal(HttpStatusCode.NotFound, (await service.Http.GetAsync("/images/no-such-image")).StatusCode);
        // An existing id is used, so the 400 responses come from the parameters and not from the
        // lookup.
        Assert.Equal(HttpStatusCode.BadRequest, (await service.Http.GetAsync($"/images/{id}?scale=0")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await service.Http.GetAsync($"/images/{id}?rotate=45")).StatusCode);
    }

    [Fact]
    public async Task MarkAsUploadedTakesImagesOutOfTheDefaultSearch()
    {
        await using var service = RunningService.Start();
        var id = Seed(service, "Uploader");

        // The body is a JSON array of image ids.
        var response = await service.Http.PatchAsJsonAsync("/images/mark-as-uploaded", new[] { id });

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Empty(await Search(service, "lastName=Uploader"));
        Assert.True(Assert.Single(Assert.Single(await Search(service, "lastName=Uploader&includeUploaded=true")).Images).IsUploaded);
    }

    [Fact]
    public async Task OpenOfflineCaptureRaisesTheLaunchEvent()
    {
        await using var service = RunningService.Start();
        var launched = new TaskCompletionSource();
        // TrySetResult tolerates the event being raised more than once.
        Action handler = () => launched.TrySetResult();
        // LaunchOfflineCapture is static, so the handler is removed in finally to keep it away
        // from later tests.
        PelletecWebApp.LaunchOfflineCapture += handler;
        try
        {
            var response = await service.Http.PostAsync("/images/open-offline-capture", null);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            await launched.Task.WaitAsync(TimeSpan.FromSeconds(5));
        }
        finally
        {
            PelletecWebApp.LaunchOfflineCapture -= handler;
        }
    }

    [Fact]
    public async Task MigrationRewritesOldMountLayoutNames()
    {
        await using var service = RunningService.Start();
        // Seven seeds give six layouts: GRID and Grid both end as Grid and group into one session.
        var layouts = new[] { "_2_BW_PA", "_4_BW_PA", "PANO", "GRID", "_6_PA", "FMX_14", "Grid" };
        foreach (var layout in layouts)
        {
            Seed(service, "Migrated", layout: layout);
        }

        // Called directly. Old names are rewritten, for example _2_BW_PA to 2 BW/PA and PANO to
        // Pano, while Grid is left as it is.
        service.Get<IImageRepository>().MigrateEnumMountTypes();

        var migrated = (await Search(service, "lastName=Migrated")).Select(s => s.MountLayout).Order();
        Assert.Equal(new[] { "2 BW/PA", "4 BW/PA", "6 PA", "FMX 14", "Grid", "Pano" }, migrated);
    }
}
