// Stand-in for the Sirona intraoral sensor service's image filters (Supreme, AE, Select). It
// applies only what it can honestly do: Sharpness as an unsharp mask (OpenCvSharp). Task and
// EnhancementMode name vendor processing that the stand-in does not know, so they change nothing.
using OpenCvSharp;

namespace SironaSensorService;

public static class ImageFilters
{
    // Radius of the unsharp mask's Gaussian blur, in pixels: the stand-in's own choice.
    private const double BlurSigma = 1.5;

    // Sharpness is a percentage: result = image + Sharpness/100 * (image - blurred image).
    // At 0 the image comes back as stored. The result is PNG, at the image's bit depth, so
    // 16-bit images stay 16-bit.
    public static StoredImage Sharpen(StoredImage image, float sharpness)
    {
        if (float.IsNaN(sharpness) || float.IsInfinity(sharpness) || sharpness < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sharpness), sharpness,
                "Sharpness must be a finite number of 0 or more.");
        }

        if (sharpness == 0)
        {
            return image;
        }

        using var source = Cv2.ImDecode(image.Bytes, ImreadModes.Unchanged);
        if (source.Empty())
        {
            throw new InvalidDataException("The image cannot be decoded.");
        }

        var amount = sharpness / 100.0;
        using var blurred = new Mat();
        Cv2.GaussianBlur(source, blurred, new Size(0, 0), BlurSigma);
        using var sharpened = new Mat();
        // Saturates at the depth's limits.
        Cv2.AddWeighted(source, 1 + amount, blurred, -amount, 0, sharpened);
        if (!Cv2.ImEncode(".png", sharpened, out var png))
        {
            throw new InvalidDataException("The sharpened image cannot be encoded as PNG.");
        }

        return new StoredImage(png, "image/png");
    }
}
