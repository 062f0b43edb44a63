using OpenCvSharp;

namespace RenveLio.Tests;

/// <summary>
/// Images the tests drop where the stand-ins pick them up.
/// </summary>
public static class TestImages
{
    /// <summary>
    /// A grey gradient with a dark square in the middle; 16-bit as a sensor gives it, or 8-bit
    /// colour as a scanner page.
    /// </summary>
    public static Mat Gradient(int width = 64, int height = 48, bool sixteenBit = true)
    {
        var image = new Mat(height, width, sixteenBit ? MatType.CV_16UC1 : MatType.CV_8UC3);
        for (var x = 0; x < width; x++)
        {
            var level = (x + 1) * (sixteenBit ? 900 : 3);
            image.ColRange(x, x + 1).SetTo(new Scalar(level, level, level));
        }
        image.Rectangle(new Rect(width / 4, height / 4, width / 2, height / 2), Scalar.All(sixteenBit ? 500 : 20), -1);
        return image;
    }

    /// <summary>
    /// Writes the image elsewhere first and moves it in, so it is never seen half written.
    /// </summary>
    public static string Drop(string folder, string name = "page.png", Mat? image = null)
    {
        Directory.CreateDirectory(folder);
        var temporary = Path.Combine(RunningService.DataRoot, Guid.NewGuid() + Path.GetExtension(name));
        using (var written = image ?? Gradient())
        {
            Cv2.ImWrite(temporary, written);
        }
        var path = Path.Combine(folder, name);
        File.Move(temporary, path);
        return path;
    }

    public static string NanoPixSensor(string name)
    {
        var folder = Path.Combine(AppConstants.NANOPIX_SENSORS_FOLDER, name);
        Directory.CreateDirectory(folder);
        return folder;
    }
}
