/*
 * Client methods the imaging hub can call to push capture results and capture status.
 */
using RenveLio.Models.Events;
using RenveLio.Models.Output;

namespace RenveLio.Hubs.Imaging;

public interface IImagingClient
{
    Task OnImageResult(ImageCaptureResult result);
    Task OnCaptureStatus(CaptureStatusEventArgs statusEventArgs);
}
