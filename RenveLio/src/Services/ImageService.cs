/*
 * Stores captured frames as PNG files with metadata through an image repository, adjusts stored
 * images on request, groups stored images into capture sessions and serves files from a scan
 * buffer folder. A capture flows from the public AddImage, which normalizes and encodes the Mat,
 * into the private AddImage, which builds metadata and calls the repository; the returned id
 * becomes a URL based on the host address chosen in the constructor. AdjustImage decodes a stream
 * and runs a fixed pipeline whose filter stages rely on ApplySharpenAndDenoise and
 * GammaCorrectionLUT, which in turn use the histogram, local deviation and corner mask helpers.
 * The buffer methods read and delete files in a shared folder.
 */
using FluentResults;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.StaticFiles;
using OpenCvSharp;
using RenveLio.Entities;
using RenveLio.Models.Enums;
using RenveLio.Models.Input;
using RenveLio.Models.Output;
using RenveLio.Repositories;
using Serilog;
using SkiaSharp;
using System.IO;
using System.Text.RegularExpressions;
using InterpolationFlags = OpenCvSharp.InterpolationFlags;


namespace RenveLio.Services
{
    /// <inheritdoc/>
    public class ImageService : IImageService
    {
        private readonly IImageRepository _imageRepository;
        private readonly ILogger _logger;
        /// <summary>
        /// Base URL for image links, fixed at construction and put in front of every id by
        /// GetImageUrl.
        /// </summary>
        private readonly string _hostingAddress;
        private readonly ISettingsService _settingsService;
        /// <summary>
        /// Maps a file name's extension to a MIME type; the private AddImage depends on it
        /// recognising the .png names built by the public AddImage.
        /// </summary>
        private readonly FileExtensionContentTypeProvider _contentTypeProvider = new FileExtensionContentTypeProvider();

        public ImageService(IImageRepository imageRepository, IServer server, ILogger logger, ISettingsService settingsService)
        {
            _imageRepository = imageRepository;
            _logger = logger;
            var addresses = server.Features.Get<IServerAddressesFeature>().Addresses;
            // Picks the first address starting with https, otherwise the first listed one; First
            // throws InvalidOperationException if the server reports no addresses.
            _hostingAddress = addresses.FirstOrDefault(a => a.StartsWith("https")) ?? addresses.First(); // prefer https addresses
            _settingsService = settingsService;
        }

        /// <inheritdoc/>
        public Result<ImageCaptureResult> AddImage(Mat image, DeviceInfo deviceInfo, CaptureInfo captureInfo)
        {
            // Ensure image is an 8-bit PNG without alpha channel
            if (image.Depth() != MatType.CV_8U)
                image.ConvertTo(image, MatType.CV_8U, 1.0 / 255);
            // Both conversions write back into the caller's Mat. Non-8-bit depths are scaled by
            // 1/255 first, so a 16-bit value of 51000 becomes 200; a 4-channel image then loses
            // its alpha channel.
            if(image.Channels() == 4)
                Cv2.CvtColor(image, image, ColorConversionCodes.BGRA2BGR);

            using var stream = new MemoryStream();
            // Encoding comes after the conversions, so the stored file and the Width and Height
            // recorded below describe the same 8-bit image.
            Cv2.ImEncode(".png", image, out var pngData);
            stream.Write(pngData);
            DateTime dateTime = DateTime.Now;
            // The timestamp goes down to milliseconds; the .png extension is what lets the content
            // type lookup in the private AddImage succeed.
            string filename = "image-capture-" + dateTime.ToString("yyyy-dd-M--HH-mm-ss-fff") + ".png";
            var addResult = AddImage(stream, filename, image.Width, image.Height, dateTime, deviceInfo, captureInfo);
            // On failure the errors are logged and returned unchanged, and no capture result is
            // built.
            if (addResult.IsFailed)
            {
                _logger.Error("Failed to add image to the database. DB Filename: " + filename + "\nErrors: "
                    + string.Join("\n", addResult.Errors.Select(e => e.Message)));
                return Result.Fail(addResult.Errors);
            }
                
            // The result carries the id assigned by the repository and a URL built from it;
            // IsUploaded starts false to match the stored metadata.
            var res = new ImageCaptureResult()
            {
                Id = addResult.Value,
                Url = GetImageUrl(addResult.Value),
                Width = image.Width,
                Height = image.Height,
                IsUploaded = false,
                DateTime = dateTime,
                DeviceName = deviceInfo.Name
            };

            return res.ToResult();
        }

        /// <inheritdoc/>
        public Result<(Stream Content, ImageMetadata Metadata)> GetImageById(string id)
        {
            return _imageRepository.GetImageById(id);
        }

        public Result DeleteById(string id)
        {
            return _imageRepository.DeleteById(id);
        }

        public Result MarkAsUploaded(string id)
        {
            // The full image is fetched only for its metadata; the Uploaded flag is set and the
            // metadata alone is written back. A failed lookup returns its errors without any
            // update.
            var result = _imageRepository.GetImageById(id);
            if (result.IsFailed)
            {
                return result.ToResult();
            }
            result.Value.Metadata.Uploaded = true;
            return _imageRepository.UpdateMetadata(id, result.Value.Metadata);
        }

        /// <summary>
        /// Steps run in a fixed order: explicit resize, percentage scale, rotation, flip,
        /// grayscale, sharpen and denoise, then gamma; each later step works on the output of the
        /// earlier ones.
        /// </summary>
        public Stream AdjustImage(Stream stream, ImageMetadata imageMetadata, ImageAdjustmentParams settings)
        {
            // With nothing requested the input stream itself is returned, not decoded or
            // re-encoded.
            if (!settings.HasValues())
                return stream;

            using var image = Mat.FromStream(stream, ImreadModes.Unchanged); // Creates 4-channel BGRA matrix
            if (settings != null)
            {
                // Resizing to an explicit size needs both Width and Height; with only one of them
                // given this step is skipped.
                if (settings.Width.HasValue && settings.Height.HasValue && settings.Width.Value != image.Width && settings.Height != image.Height)
                    Cv2.Resize(image, image, new OpenCvSharp.Size(settings.Width.Value, settings.Height.Value), 0, 0, InterpolationFlags.Linear);
            }
            // Scale is a percentage applied after any explicit resize; at 50 a 1000x800 image
            // becomes 500x400.
            if (settings.Scale != 100)
            {
                var scale = (float)settings.Scale / 100;
                Cv2.Resize(image, image,
                    new OpenCvSharp.Size(image.Width * scale, image.Height * scale), 0, 0, InterpolationFlags.Linear);
            }
            if (settings.Rotate != 0)
            {
                // Only multiples of 90 between -270 and 270 map to a rotation; any other angle,
                // such as 45, leaves the image unrotated.
                var rotateFlag = settings.Rotate switch
                {
                    90 or -270 => (RotateFlags?)RotateFlags.Rotate90Clockwise,
                    270 or -90 => (RotateFlags?)RotateFlags.Rotate90Counterclockwise,
                    180 or -180 => (RotateFlags?)RotateFlags.Rotate180,
                    _ => null
                };
                if(rotateFlag.HasValue)
                    Cv2.Rotate(image, image, rotateFlag.Value);
            }
            bool flipX = settings.FlipHorizontal.HasValue && settings.FlipHorizontal.Value;
            bool flipY = settings.FlipVertical.HasValue && settings.FlipVertical.Value;
            // FlipHorizontal mirrors around the vertical axis (FlipMode.Y) and FlipVertical around
            // the horizontal axis (FlipMode.X); both together are done in one call with XY.
            if (flipX && flipY)
                Cv2.Flip(image, image, FlipMode.XY);
            else if (flipX)
                Cv2.Flip(image, image, FlipMode.Y);
            else if (flipY)
                Cv2.Flip(image, image, FlipMode.X);
            if (settings.Grayscale.HasValue
                    && settings.Grayscale.Value
                    && image.Channels() > 1)
            {
                // From here on the image has a single channel.
                Cv2.CvtColor(image, image, ColorConversionCodes.BGRA2GRAY);
            }
            // Sharpen, denoise and gamma run only on single-channel or 8-bit images. Each runs in
            // its own try block, so an exception in one is logged and the other still runs on
            // whatever the image holds.
            if (image.Channels() == 1 || image.Depth() == MatType.CV_8U)
            {
                try
                {
                    // ApplySharpenAndDenoise accepts only single-channel 8-bit input, checked in
                    // CreateZeroCornerMask before the image is touched; other images throw there
                    // and continue unfiltered once the error is logged.
                    if (settings.Sharpen > 0 || settings.Denoise > 0)
                        ApplySharpenAndDenoise(image, image, settings.Sharpen, settings.Denoise);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Failed to apply sharpen/denoise to image.");
                }

                try
                {
                    if (settings.Gamma != 1)
                    {
                        // Adjust gamma for NanoPix sensors
                        if (imageMetadata.DeviceInfo?.DriverType == DriverType.NanoPix &&
                            _settingsService.GetNanoPixSettings().OptimizeContrast)
                        {
                            // The doubled value is written into the caller's settings object, so a
                            // gamma of 1.2 is stored back as 2.4.
                            settings.Gamma *= 2;
                            _logger.Debug($"Optimizing contrast NanoPix sensor - Gamma adjusted to: {settings.Gamma}");
                        }
                        GammaCorrectionLUT(image, image, settings.Gamma);   
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Failed to apply gamma correction to image.");
                }
            }
            // Output is always PNG whatever the input format; the new stream is rewound so the
            // caller reads from the start.
            Cv2.ImEncode(".png", image, out var pngData);
            var resultStream = new MemoryStream();
            resultStream.Write(pngData);
            resultStream.Position = 0;
            return resultStream;
        }

        // Based on Document-Scanner Lib
        public void GammaCorrectionLUT(Mat src, Mat dst, double gamma)
        {
            if (gamma == 1) return;
            
            // For 8-bit input the histogram has 256 bins, one per intensity level.
            int[] histogram = ComputeHistogram(src);
            
            byte[] result = new byte[256];
            int blacksClip = 1;
            
            // The darkest used level is searched from bin 1, so pure black pixels at 0 never set
            // it; if no level from 1 up is used it stays 1.
            for (int i = 1; i < histogram.Length; i++)
            {
                if (histogram[i] > 0)
                {
                    blacksClip = i;
                    break;
                }
            }
            
            // The brightest used level is searched from 254 down, so pure white pixels at 255 are
            // ignored in the same way.
            int whitesClip = 254;
            for (int i = 254; i >= 0; i--)
            {
                if (histogram[i] > 0)
                {
                    whitesClip = i;
                    break;
                }
            }

            int ranged = whitesClip - blacksClip;
            for (int i = 0; i < 256; i++)
            {
                if (i < blacksClip) result[i] = 0;
                else if (i > whitesClip) result[i] = 255;
                else
                {
                    // Example: blacksClip 10, whitesClip 200, gamma 2: level 105 gives (95/190)^2
                    // * 255 = 63.75, stored as 63; levels below 10 become 0 and above 200 become
                    // 255.
                    double value = Math.Pow((i - blacksClip) / (double)ranged, gamma) * 255;
                    result[i] = (byte)Math.Max(0, Math.Min(255, value));
                }
            }
            
            Cv2.LUT(src, result, dst);
        }

        /// <summary>
        /// Makes an image look crisper by amplifying the contrast of the edges.
        /// Smooths out areas of noise and preserves edges.
        /// </summary>
        private void ApplySharpenAndDenoise(Mat src, Mat dst, uint sharpenPercent, uint denoisePercent)
        {
            
            // Kept so the float result can be converted back to the input's type at the end.
            var originalType= src.Type();
            // Convert to 32-bit float for filtering
            using var srcBig = new Mat(src.Size(),MatType.CV_32F);
            // Working in 32-bit float keeps the negative and above-255 values produced by the
            // unsharp mask until the final conversion saturates them.
            src.ConvertTo(srcBig, MatType.CV_32F);

            // The mask is built from the 8-bit src before any filtering and is null when no corner
            // pixel is zero.
            using (var zeroCornerMask = CreateZeroCornerMask(src))
            {
                // Replace non-masked region with the mean
                // Prevents special filters (sharpened, bilateral, etc.) from electing to use the value of border pixels
                // when performing convolutions and other operations on pixels
                if (zeroCornerMask != null)
                {
                    using var invMask = (Mat)zeroCornerMask.Subtract(new Scalar(255)).Negate();
                    var mean = srcBig.Mean(invMask);
                    using var meanMat = new Mat(src.Size(), MatType.CV_32F, mean);
                    // Pixels under the corner mask take the computed mean in the float copy, while
                    // the rest keep their values.
                    Cv2.CopyTo(meanMat, srcBig, zeroCornerMask);
                }
                
                // Convert 0-100 range to 0-10
                var floatSharpen = (float)sharpenPercent / 10;
                // Example: Sharpen 50 and Denoise 40 become 5 and 4.
                var floatDenoise = (float)denoisePercent / 10;
                
                // Convert kernel for any image size
                // https://stackoverflow.com/questions/55848508/calculate-kernel-for-gaussian-bilateral-filter-in-variable-image-size-in-c-qt
                var kernelSizeScaleFactor = Math.Sqrt((double)src.Cols * src.Rows / 2593728d);

                // denoisedImg starts as an alias of srcBig, which its own using disposes; the
                // denoised flag records whether a separate Mat was created, so that only that Mat
                // is disposed later.
                var denoisedImg = srcBig;
                var denoised = floatDenoise > 0;
                if (denoised)
                {
                    // Denoise the image
                    denoisedImg = new Mat(src.Size(), MatType.CV_32F);
                    // The size factor is 1 for 2593728 pixels and follows the square root of the
                    // pixel count; the spatial sigma is 0.5 times Denoise/10 times that factor,
                    // e.g. 2 at Denoise 40 and factor 1.
                    Cv2.BilateralFilter(srcBig,
                        denoisedImg, 
                        15,     // Size of neighborhood
                        100,  // Larger value = bigger influence, use higher value for images with more noise
                        0.5 * floatDenoise * kernelSizeScaleFactor, // Larger value = less differentiation in pixel values
                        BorderTypes.Reflect101);
                }
                
                // The blur kernel is 31 at factor 1; four times the pixels give factor 2, a size
                // of 62 and then 63 after the odd-size adjustment. Sigma is a third of the kernel
                // size.
                if (floatSharpen > 0)
                {
                    // Use normalized gaussian kernel for larger images otherwise kernel is too small to have an effect
                    var kernelSize = (int)(31 * kernelSizeScaleFactor);
                    // Kernel size needs to be odd number otherwise ArgumentException
                    if(kernelSize % 2 == 0)
                        kernelSize += 1;
                    
                    using var gaussBlurred = new Mat(src.Size(), MatType.CV_32F);
                    Cv2.GaussianBlur(denoisedImg, gaussBlurred,
                        new OpenCvSharp.Size(kernelSize, kernelSize),
                        (double)kernelSize/3, // Controls blend of smoothed and original image, lower values have a higher influence
                        0,
                        BorderTypes.Reflect101);

                    // The weight of unsharpened and sharpened images determines the amount of sharpening
                    // Larger sharpening shouldn't go above (1.0 + sharpen)
                    // https://docs.opencv.org/3.4/d2/de8/group__core__array.html#ga208cea034425db07e82e95aaeb21791b
                    // Unsharp mask: original*(1+s) minus blurred*s.
                    Cv2.AddWeighted(denoisedImg, 1.0 + floatSharpen,
                        gaussBlurred, -floatSharpen,
                        0,
                        dst,
                        MatType.CV_32F);

                    // Enhance edges and smooth noise in non-edge regions
                    using (var edgeMask = new Mat(src.Size(), MatType.CV_32F))
                    {
                        // Determine edges of image, higher values = edges, lower values = noise / other non-edge features
                        ComputeLocalStdDev(src, edgeMask, kernelSize, 0.2);

                        // Invert the mask - 1 = non-edges, 0 = edges
                        using (var nonEdgeMask = new Mat(src.Size(), MatType.CV_32F))
                        {
                            // edgeMask holds 0..1 values from ComputeLocalStdDev on the 8-bit src
                            // with exponent 0.2, so nonEdgeMask is its complement and the two
                            // weights sum to 1 per pixel. Example: with sharpen 5, dst above is
                            // 6*denoised - 5*blurred; a pixel with edge weight 0.8 ends as 0.2 of
                            // the denoised value plus 0.8 of that sharpened value.
                            Cv2.Subtract(1.0, edgeMask, nonEdgeMask);

                            // Whilst the sharpened image will have enhanced edges, the non-edges will also be sharpened.
                            // This is bad! As the noise will be enhanced. We want to ensure that the non-enhancing
                            // regions remain blurred and smoothed out. 

                            // Mix in the enhanced edges: edges weigh the sharpened image, non-edges
                            // the unsharpened one.
                            Cv2.BlendLinear(denoisedImg, dst, nonEdgeMask, edgeMask, dst);
                        }
                    }
                }
                else
                {
                    // No sharpening, copy the denoised image
                    denoisedImg.CopyTo(dst);
                }
                
                // Only the Mat created for denoising is disposed here; without denoising
                // denoisedImg is srcBig.
                if (denoised)
                    denoisedImg.Dispose();
                
                // Apply original mask
                if (zeroCornerMask != null)
                {
                    // The corner regions are set back to 0 after filtering, so blur and sharpening
                    // do not spread into them.
                    using var zero = new Mat(dst.Size(), MatType.CV_32F, new Scalar(0));
                    Cv2.CopyTo(zero, dst, zeroCornerMask);
                }

                // Reduces bit-depth back to original value 
                dst.ConvertTo(dst, originalType);
            }
            
        }

        /// <summary>
        /// Counts channel 0 into one bin per integer level: 256 bins for 8-bit, 65536 for 16-bit
        /// and float; any other depth throws ArgumentException.
        /// </summary>
        private int[] ComputeHistogram(Mat src, InputArray mask = null)
        {
            int histSize;

            switch (src.Depth())
            {
                case MatType.CV_8U:
                    histSize = 256;
                    break;
                case MatType.CV_16U:
                case MatType.CV_32F:
                    histSize = 65536;
                    break;
                default:
                    throw new ArgumentException("Unsupported image type");
            }

            var hist = new Mat();
            try
            {
                Cv2.CalcHist(
                    new Mat[] { src },
                    new int[] { 0 },
                    mask,
                    hist,
                    1,
                    new int[] { histSize },
                    new Rangef[] { new Rangef(0, histSize) }
                );

                var histArray = new int[histSize];

                for (int i = 0; i < histSize; i++)
                {
                    // CalcHist stores counts as floats; they are cast back to int.
                    histArray[i] = (int)hist.At<float>(i);
                }

                return histArray;
            }
            finally
            {
                // The native histogram Mat is released even when CalcHist throws.
                hist?.Dispose();
            }
        }

        /// <summary>
        /// Computes the local standard deviation using a kernel. Takes advantage of the formula:
        /// Var(X) = E[X^2] - E[X]^2
        /// i.e., the local variance is the average of the values squared minus the average of values squared. 
        /// </summary>
        /// <param name="pow">Default of 0.5 would calculate stdev, using a different exponent takes the specified root.</param>
        private void ComputeLocalStdDev(Mat src, Mat dst, int kernelSize, double pow = 0.5)
        {
            // An even kernel size is raised to the next odd number, e.g. 62 becomes 63.
            if (kernelSize % 2 == 0)
                kernelSize += 1;
            using var localMean = new Mat();
            using var squares = new Mat();
            using var mean_of_squares = new Mat();
            
            // BorderTypes.Constant pads with zeros, so local means near the image edge are pulled
            // toward 0.
            Cv2.Blur(src, localMean, new OpenCvSharp.Size(kernelSize, kernelSize), null, BorderTypes.Constant);
            Cv2.Pow(src, 2, squares);
            Cv2.Blur(squares, mean_of_squares, new OpenCvSharp.Size(kernelSize, kernelSize), null, BorderTypes.Constant);
            // Local variance is the mean of squares minus the squared mean; raising it to pow
            // takes a root, 0.5 giving the standard deviation and 0.2 a fifth root.
            Cv2.Pow(mean_of_squares - localMean.Mul(localMean), pow, dst);
            
            // Min-max normalize to get values between 0 and 1
            Cv2.Normalize(dst, dst, 0, 1, 
                NormTypes.MinMax, MatType.CV_32F);

        }

        // Create a mask to remove blur artifacts in the corners 
        private Mat? CreateZeroCornerMask(Mat image)
        {
            // Ensure the image is single channel and 8-bit
            if (image.Type() != MatType.CV_8UC1)
                throw new ArgumentException("Only single-channel 8-bit images are supported.");
            
            // Create a mask the same size as the image, filled with zeros
            using var mask = new Mat(image.Rows + 2, image.Cols + 2, MatType.CV_8UC1, Scalar.All(0));
            
            // Zero tolerances on both sides limit each fill to pixels exactly equal to the zero
            // seed value.
            var loDiff = new Scalar(0); // Lower tolerance for flood fill
            var upDiff = new Scalar(0); // Upper tolerance for flood fill
            var newVal = new Scalar(255); // New value to paint connected zero regions
            // MaskOnly marks the filled region in the mask and leaves the image pixels unchanged.
            var floodFlags = FloodFillFlags.MaskOnly;

            
            // Points to check for zero pixels in the corners
            Point[] cornerPoints = new Point[]
            {
                new Point(0, 0),
                new Point(image.Width - 1, 0),
                new Point(0, image.Height - 1),
                new Point(image.Width - 1, image.Height - 1)
            };
            
            bool zeroCornerDetected = false;
            // Only corners whose pixel is exactly 0 seed a fill; the mask gathers every filled
            // region.
            foreach (var point in cornerPoints)
            {
                // Access the pixel value at the corner
                if (image.At<byte>(point.Y, point.X) == 0)
                {
                    Cv2.FloodFill(image, mask, point, newVal, out _, loDiff, upDiff, floodFlags);
                    zeroCornerDetected = true;
                }
            }

            // null tells the caller to skip both the mean replacement and the final zeroing.
            if (!zeroCornerDetected)
                return null;

            // FloodFill needs a mask two pixels larger in each dimension; this region drops the
            // one-pixel border so the mask lines up with the image.
            var realMask = new Mat(mask,
                new Rect(1, 1, image.Cols, image.Rows)
                );
            
            try
            {
                // Fill with 0's, we only care about value of 255
                var result = new Mat(image.Size(), MatType.CV_8UC1, Scalar.All(0));
                // Copying into a new Mat detaches the result from mask and realMask, which are
                // both disposed before the caller uses it.
                realMask.CopyTo(result);
                return result;
            }
            finally
            {
                realMask?.Dispose();
            }


        }
        
        /// <summary>
        /// Builds the metadata from file, capture and device info and hands the stream to the
        /// repository, whose result carries the new id.
        /// </summary>
        private Result<string> AddImage(Stream stream, string fileName, int width, int height, DateTime dateTime, DeviceInfo deviceInfo, CaptureInfo captureInfo)
        {
            _contentTypeProvider.TryGetContentType(fileName, out var contentType);
            // A name whose extension has no known MIME type fails before anything is stored.
            if (contentType == null)
            {
                return Result.Fail<string>("Cannot determine image mime type from " + fileName);
            }
            var imageMetadata = new ImageMetadata()
            {
                FileName = fileName,
                DateTime = dateTime,
                MimeType = contentType,
                Width = width,
                Height = height,

                PatientId = captureInfo.PatientId,
                FirstName = captureInfo.FirstName,
                LastName = captureInfo.LastName,
                DateOfBirth = captureInfo.DateOfBirth,

                CaptureApp = captureInfo.CaptureApp,
                MountLayout = captureInfo.MountLayout,
                MountId = captureInfo.MountId,

                Uploaded = false,

                DeviceName = deviceInfo.Name,
                DeviceInfo = deviceInfo
            };
            // Logged before the repository call, so the message also appears when that call fails.
            _logger.Information("Added image ({imageName}) to local database.", fileName);
            return _imageRepository.AddImage(stream, imageMetadata);
        }
        
        /// <summary>
        /// The repository search runs at once, but grouping and projection are deferred LINQ that
        /// runs again, creating new result objects, on each enumeration of the returned sequence.
        /// </summary>
        public IEnumerable<CaptureSessionSearchResult> Search(CaptureSessionCriteria criteria)
        {
            var data = _imageRepository.Search(criteria);

            var result = data.GroupBy(imageData =>
            {
                var image = imageData.Metadata;
                // Key priority: MountId if set; else PatientId with MountLayout; else first name,
                // last name, date of birth and layout. Example: images with no MountId, PatientId
                // 7 and layout A all share the key 7:A.
                return image.MountId.HasValue
                    ? image.MountId.ToString()
                    : image.PatientId.HasValue
                        ? $"{image.PatientId}:{image.MountLayout}"
                        : $"{image.FirstName}:{image.LastName}:{image.DateOfBirth}:{image.MountLayout}";
            })
                .Select((groupedData) =>
                {
                    // Session fields come from the first image in the group; the other images are
                    // not checked for matching values.
                    var sample = groupedData.First().Metadata;
                    var res = new CaptureSessionSearchResult()
                    {
                        FirstName = sample.FirstName,
                        LastName = sample.LastName,
                        DateOfBirth = sample.DateOfBirth,
                        PatientId = sample.PatientId,
                        MountLayout = sample.MountLayout,
                        MountId = sample.MountId
                    };
                    // Each image gets its own URL from its id and keeps its own upload state.
                    var images = groupedData.Select((imageData) => new ImageCaptureResult()
                    {
                        Id = imageData.Id,
                        Url = GetImageUrl(imageData.Id),
                        DateTime = imageData.Metadata.DateTime,
                        Width = imageData.Metadata.Width,
                        Height = imageData.Metadata.Height,
                        IsUploaded = imageData.Metadata.Uploaded,
                        DeviceName = imageData.Metadata.DeviceName
                    });
                    res.Images.AddRange(images);
                    return res;
                });
            return result;
        }

        public Result<Stream> GetImageFromBuffer(int imageIndex, BufferOutputType bufferOutputType)
        {
            // Directory.GetFiles throws if the buffer folder does not exist.
            var fileList = Directory.GetFiles(AppConstants.SCAN_BUFFER_FOLDER).ToList();
            // Only names like Scan-12.jpeg pass; the digits become the index and files are ordered
            // by it numerically, so Scan-9 comes before Scan-10. A digit run too large for int
            // makes int.Parse throw.
            var imgFiles = fileList.Select((file) => Path.GetFileName(file))
                .Where(fileName => Regex.IsMatch(fileName, @"^Scan-\d+\.jpeg$")) // Only match img files
                .Select((fileName) => new
                {
                    Index = int.Parse(fileName.Split('-')[1].Split('.')[0]),
                    FilePath = Path.Combine(AppConstants.SCAN_BUFFER_FOLDER, fileName)
                }) // Extract scan index
                .OrderBy(data => data.Index).ToList(); // Sort by scan index

            if (imgFiles.Count == 0)
            {
                return Result.Fail("There are currently no images in the buffer.");
            }

            if (bufferOutputType == BufferOutputType.JPEG)
            {
                // imageIndex must equal a file's number, not its position in the list. Two names
                // with the same number, such as Scan-1 and Scan-01, make ToDictionary throw.
                var imgMap = imgFiles.ToDictionary(data => data.Index, data => data.FilePath);
                if (imageIndex < 0 || !imgMap.TryGetValue(imageIndex, out var filePath))
                {
                    return Result.Fail($"Image index {imageIndex} is out of range. There are {imgMap.Count} images in the buffer.");
                }
                // The open file stream goes to the caller, who must dispose it.
                return File.OpenRead(filePath);
            }

            // Every buffered image becomes one PDF page sized to its pixel dimensions, in index
            // order.
            var result = new MemoryStream();
            using (var doc = SKDocument.CreatePdf(result))
            {
                foreach (var imgFile in imgFiles)
                {
                    using (var fileStream = File.OpenRead(imgFile.FilePath))
                    {
                        using (var image = SKImage.FromEncodedData(fileStream))
                        {
                            using (var canvas = doc.BeginPage(image.Width, image.Height))
                            {
                                canvas.DrawImage(image, 0, 0);
                                doc.EndPage();
                            }
                        }
                    }
                }
            }

            // Rewound after the document block ends so the caller reads the PDF from its start.
            result.Position = 0;
            return result;
        }

        public void ClearBuffer()
        {
            // A missing folder is a no-op; every file in the folder is deleted, not only scan
            // images.
            if (Directory.Exists(AppConstants.SCAN_BUFFER_FOLDER))
            {
                foreach (var file in Directory.GetFiles(AppConstants.SCAN_BUFFER_FOLDER))
                {
                    File.Delete(file);
                }
            }
        }
        private string GetImageUrl(string id)
        {
            // The URL is the host address, then /images/, then the id, with no check for a
            // trailing slash on the address.
            return _hostingAddress + "/images/" + id;
        }

        
    }
}
