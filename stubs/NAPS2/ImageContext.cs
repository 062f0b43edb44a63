// Stand-in for the NAPS2 scanning library: the image context types; the GDI one
// is only a marker, the page work is done with OpenCvSharp.

namespace NAPS2.Images
{
    public abstract class ImageContext
    {
    }
}

namespace NAPS2.Images.Gdi
{
    public class GdiImageContext : NAPS2.Images.ImageContext
    {
    }
}
