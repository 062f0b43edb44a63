/*
 * Exposes HTTP endpoints over the image service. Callers can fetch a stored image with adjustments
 * applied, search capture sessions, read an image from the device buffer as JPEG or PDF, mark
 * images as uploaded, and open the offline capture screen. Lookup failures are returned as 404
 * with the service's errors.
 */
using RenveLio.Entities;
using RenveLio.Models.Enums;
using RenveLio.Models.Input;
using RenveLio.Models.Output;
using RenveLio.Services;
using Microsoft.AspNetCore.Mvc;

namespace RenveLio.Controllers;

[Route(RouteConstants.IMAGES_ROOT)]
[ApiController]
public class ImagesController : Controller
{
    private IImageService _imageService;

    public ImagesController(IImageService imageService)
    {
        _imageService = imageService;
    }

    [HttpGet("{id}")]
    public IActionResult GetImageById(string id, [FromQuery] ImageAdjustmentParams settings)
    {
        // The FluentResults Result is deconstructed into its success flag, value and errors; the
        // first element is discarded.
        var (_, isFailed, image, errors) = _imageService.GetImageById(id);
        if (isFailed)
            return NotFound(errors);

        // Adjust image with provided parameters in settings
        var adjustedImageFile = _imageService.AdjustImage(image.Content, image.Metadata, settings);

        // The stored content stream is only needed to build the adjusted file, so it is disposed
        // before the response is returned.
        image.Content.Dispose();

        return File(adjustedImageFile, image.Metadata.MimeType);
    }

    [HttpGet]
    public SuccessResponse<List<CaptureSessionSearchResult>> Search([FromQuery] CaptureSessionCriteria criteria)
    {
        return new SuccessResponse<List<CaptureSessionSearchResult>>(
            _imageService.Search(criteria).ToList()
        );
    }

    [HttpGet("buffer")]
    public IActionResult GetImageFromBuffer([FromQuery] BufferOutputType bufferOutputType = BufferOutputType.JPEG, [FromQuery] int imageIndex = 0)
    {
        var (_, isFailed, imageStream, errors) = _imageService.GetImageFromBuffer(imageIndex, bufferOutputType);
        if (isFailed)
            return NotFound(errors);

        // Any output type other than JPEG is served as PDF.
        var contentType = bufferOutputType == BufferOutputType.JPEG ? "image/jpeg" : "application/pdf";
        return File(imageStream, contentType);
    }

    [HttpPatch("mark-as-uploaded")]
    public IActionResult MarkAsUploaded([FromBody] string[] ids)
    {
        // Each id is passed on in turn, with no check of the result and no report of which ids
        // failed.
        foreach (var id in ids)
            _imageService.MarkAsUploaded(id);

        return Ok();
    }
    
    [HttpPost("open-offline-capture")]
    public IActionResult OpenOfflineCapture()
    {
        PelletecWebApp.LaunchOfflineCaptureScreen();
        return Ok();
    }
}
