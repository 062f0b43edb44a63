// Stand-in for the NAPS2 scanning library: a scanned page and its saving
// options, encoded with OpenCvSharp.
using OpenCvSharp;

namespace NAPS2.Images
{
    public enum ImageFileFormat
    {
        Jpeg
    }

    public enum ImagePixelFormat
    {
        BW1,
        Gray8,
        RGB24
    }

    public class ImageSaveOptions
    {
        public int Quality { get; set; } = 75;
        public ImagePixelFormat PixelFormatHint { get; set; } = ImagePixelFormat.RGB24;
    }

    public class ProcessedImage : IDisposable
    {
        private readonly Mat _page;

        /// <summary>Takes ownership of a 3-channel BGR page.</summary>
        internal ProcessedImage(Mat page)
        {
            _page = page;
        }

        public void Save(Stream stream, ImageFileFormat format, ImageSaveOptions? options = null)
        {
            // This stub encodes only JPEG, while NAPS2 also saves PNG, BMP and TIFF.
            if (format != ImageFileFormat.Jpeg)
            {
                throw new NotSupportedException($"Image format {format} is not supported.");
            }
            options ??= new ImageSaveOptions();

            using var converted = new Mat();
            switch (options.PixelFormatHint)
            {
                case ImagePixelFormat.Gray8:
                    Cv2.CvtColor(_page, converted, ColorConversionCodes.BGR2GRAY);
                    break;
                case ImagePixelFormat.BW1:
                    using (var gray = new Mat())
                    {
                        Cv2.CvtColor(_page, gray, ColorConversionCodes.BGR2GRAY);
                        Cv2.Threshold(gray, converted, 127, 255, ThresholdTypes.Binary);
                    }
                    break;
                default:
                    _page.CopyTo(converted);
                    break;
            }

            Cv2.ImEncode(".jpg", converted, out var bytes,
                new ImageEncodingParam(ImwriteFlags.JpegQuality, options.Quality));
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Frees the page at once, unlike NAPS2, whose reference-counted ProcessedImage waits for
        /// its last clone to be disposed.
        /// </summary>
        public void Dispose()
        {
            _page.Dispose();
        }
    }
}
