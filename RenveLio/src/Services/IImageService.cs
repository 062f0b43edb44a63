using RenveLio.Entities;
using RenveLio.Models.Enums;
using RenveLio.Models.Input;
using RenveLio.Models.Output;
using FluentResults;
using OpenCvSharp;

namespace RenveLio.Services;

public interface IImageService
{
    Result<(Stream Content, ImageMetadata Metadata)> GetImageById(string id);
    /// <summary>
    /// Returns a new stream with the adjustments applied to the given image.
    /// </summary>
    Stream AdjustImage(Stream stream, ImageMetadata imageMetadata, ImageAdjustmentParams settings);
    /// <summary>
    /// Persists a captured frame with its device and capture details.
    /// </summary>
    Result<ImageCaptureResult> AddImage(Mat image, DeviceInfo deviceInfo, CaptureInfo captureInfo);
    Result DeleteById(string id);
    /// <summary>
    /// Fails through the result when no image has that id.
    /// </summary>
    Result MarkAsUploaded(string id);
    /// <summary>
    /// Each result groups the stored images found for a capture session.
    /// </summary>
    IEnumerable<CaptureSessionSearchResult> Search(CaptureSessionCriteria criteria);

    /// <summary>
    /// Clears the in-memory image buffer.
    /// </summary>
    void ClearBuffer();
    
    /// <summary>
    /// Gets an image from the in-memory buffer by its index.
    /// </summary>
    /// <param name="imageIndex">Zero-based index of the image to retrieve.</param>
    /// <param name="bufferOutputType">Whether the image should be returned as a JPEG stream or a single-page PDF.</param>
    /// <returns>
    /// A success result containing a <see cref="Stream"/> with either JPEG bytes or a PDF document depending on
    /// <paramref name="bufferOutputType"/>.
    /// </returns>
    Result<Stream> GetImageFromBuffer(int imageIndex, BufferOutputType bufferOutputType);
}
