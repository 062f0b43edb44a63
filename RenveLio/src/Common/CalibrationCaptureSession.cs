/*
 * Runs a capture session for device calibration, not for a patient. The constructor subscribes to
 * the device service's image event, and StartCapturingAsync starts the named device. Each captured
 * image is stored with fixed calibration capture info, marked as uploaded and handed to the
 * caller's handler. Disposal unsubscribes first and then stops the device.
 */
using RenveLio.Models.Enums;
using RenveLio.Models.Events;
using RenveLio.Models.Input;
using RenveLio.Models.Output;
using RenveLio.Services;
using FluentResults;

namespace RenveLio.Common;

public class CalibrationCaptureSession : ICaptureSession, IAsyncDisposable
{
    private readonly IDeviceService _deviceService;
    private readonly IImageService _imageService;
    private readonly Action<ImageCaptureResult> _captureHandler;

    public CalibrationCaptureSession(IDeviceService deviceService, IImageService imageService, Action<ImageCaptureResult> captureHandler)
    {
        _deviceService = deviceService;
        _imageService = imageService;
        _captureHandler = captureHandler;
        deviceService.ImageCaptured += DeviceService_ImageCaptured;
    }

    public Task<Result> StartCapturingAsync(DriverType driverType, string deviceName)
        => _deviceService.StartDeviceAsync(driverType, deviceName);

    private void DeviceService_ImageCaptured(ImageCapturedEventArgs args)
    {
        // The device name goes into LastName and DateOfBirth is DateTime.MinValue, so a
        // calibration image is told apart by the calibration first-name constant and by its
        // device.
        var addImageResult = _imageService.AddImage(args.Image, args.DeviceInfo, new CaptureInfo
        {
            CaptureApp = CaptureApp.Portal,
            DateOfBirth = DateTime.MinValue,
            FirstName = CaptureSessionCriteria.CalibrationFirstName,
            LastName = args.DeviceInfo.Name,
            MountLayout = "Grid"
        });
        if (addImageResult.IsSuccess)
        {
            // The image is marked as uploaded before the handler runs, so the handler gets an
            // image that is already marked.
            _imageService.MarkAsUploaded(addImageResult.Value.Id);
            _captureHandler(addImageResult.Value);
        }
        // The raw image is disposed whether or not storing it succeeded; the handler only receives
        // the stored result.
        args.Image.Dispose();
    }

    public async ValueTask DisposeAsync()
    {
        _deviceService.ImageCaptured -= DeviceService_ImageCaptured;
        await _deviceService.StopDeviceAsync();
    }
}
