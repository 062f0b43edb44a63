/*
 * Exposes WIA scanners through the NAPS2 scanning library as a scan-only device integration.
 * GetDevicesAsync lists WIA devices and caches the NAPS2 device objects, which AcquireImageAsync
 * then looks up by id, so listing must happen before acquiring. An acquisition clears a shared
 * buffer folder and scans with options built from the request config. It writes each page there as
 * a JPEG and returns the file paths. Starting a live device is refused, and refresh, stop and
 * heartbeat do nothing.
 */
using RenveLio.Models.Enums;
using RenveLio.Models.Events;
using RenveLio.Models.Input;
using RenveLio.Models.Output;
using RenveLio.Services;
using FluentResults;
using NAPS2.Images;
using NAPS2.Images.Gdi;
using NAPS2.Scan;
using Serilog;
using PixelType = Pelletec.NTwain.Data.PixelType;

namespace RenveLio.Integrations
{
    /// <summary>
    /// NAPS2 based Wia integration.
    /// </summary>
    public class WiaIntegration : IDeviceIntegration, IDeviceScanner, IDisposable
    {
        public DriverType DriverType { get; } = DriverType.Wia;

        /// <summary>
        /// Cleared and refilled on each listing, and this same list instance is what
        /// GetDevicesAsync returns.
        /// </summary>
        private readonly List<DeviceInfo> _devices = new List<DeviceInfo>();
        private readonly ILogger _logger;
        private readonly ScanningContext _scanningContext;
        private readonly IWindowHandleService _windowHandleService;

        /// <summary>
        /// Filled by GetDevicesAsync and searched by AcquireImageAsync; before any listing it is
        /// empty, so every acquisition fails with device not found.
        /// </summary>
        private List<ScanDevice> _scanDevices = new List<ScanDevice>();

        public WiaIntegration(ILogger logger, IWindowHandleService windowHandleService)
        {
            _logger = logger;
            _windowHandleService = windowHandleService;
            // Every ScanController created in this class uses this context, and Dispose releases
            // it.
            _scanningContext = new ScanningContext(new GdiImageContext());
        }

        public bool IsCapturing { get; private set; }

        public event EventHandler<CaptureStatusEventArgs>? CaptureStatusChanged;
        public event EventHandler<ImageCapturedEventArgs>? ImageCaptured;

        public async Task<IEnumerable<DeviceInfo>> GetDevicesAsync()
        {
            var controller = new ScanController(_scanningContext);
            _scanDevices = await controller.GetDeviceList(Driver.Wia);
            _devices.Clear();
            _scanDevices.ForEach(device =>
            {
                _devices.Add(new DeviceInfo
                {
                    Name = device.Name,
                    DriverType = DriverType.Wia,
                    DeviceId = device.ID
                });
            });
            return _devices;
        }

        public Task<Result> RefreshDevicesAsync()
        {
            return Task.FromResult(Result.Ok());
        }

        public Task<Result> StartDeviceAsync(DeviceInfo deviceInfo)
        {
            // Always fails, because these devices are used only through AcquireImageAsync.
            return Task.FromResult(Result.Fail($"Device {deviceInfo.Name} can only be used as a scanner."));
        }

        public Task<Result> StopDeviceAsync()
        {
            return Task.FromResult(Result.Ok());
        }

        public async Task<Result<IEnumerable<string>>> AcquireImageAsync(DeviceInfo deviceInfo,
            AcquireImageConfig config,
            CancellationToken cancellationToken)
        {
            // Matched by DeviceId against the cache from the most recent GetDevicesAsync call.
            var captureDevice = _scanDevices.Where(scanDevice => scanDevice.ID == deviceInfo.DeviceId)
                .FirstOrDefault();
            if (captureDevice == null)
            {
                return Result.Fail($"Device {deviceInfo.Name} not found.");
            }

            // Allows one acquisition at a time per instance. The flag is set inside the try and
            // cleared in the finally, so an exception cannot leave it set.
            if (IsCapturing)
            {
                _logger.Error("Attempted to start an acquisition while another was in process.");
                return Result.Fail($"Device {deviceInfo.Name} is currently in use or unavailable.");
            }

            var outputFiles = new List<string>();
            try
            {
                IsCapturing = true;
                // Duplex takes precedence over the feeder: UseDuplex true with
                // UseAutoDocumentFeeder true gives Duplex, and both false gives Flatbed. Page size
                // is fixed at Letter with cropping, and blank pages are excluded, which can leave
                // a scan with no pages.
                var options = new ScanOptions()
                {
                    Driver = Driver.Wia,
                    Device = captureDevice,
                    PaperSource = config.UseDuplex ? PaperSource.Duplex :
                        config.UseAutoDocumentFeeder ? PaperSource.Feeder : PaperSource.Flatbed,
                    PageSize = PageSize.Letter,
                    Dpi = config.Resolution,
                    BitDepth = PixelTypeToBitDepth(config.PixelType),
                    CropToPageSize = true,
                    UseNativeUI = config.ShowUI,
                    ExcludeBlankPages = true,
                    DialogParent = _windowHandleService.GetHandle(),
                    WiaOptions = new WiaOptions()
                    {
                        WiaApiVersion = WiaApiVersion.Default
                    }
                };

                _logger.Information("Starting scan using Wia: {DeviceName}", deviceInfo.Name);
                // Deletes the files from any earlier scan, so paths returned by a previous call
                // stop existing once a new acquisition starts.
                CleanScanBufferFolder();
                var controller = new ScanController(_scanningContext);
                await foreach (var image in controller.Scan(options))
                {
                    // Names come from the number of pages already saved, so the first page is
                    // Scan-0.jpeg and the second Scan-1.jpeg.
                    var outputFile = Path.Combine(AppConstants.SCAN_BUFFER_FOLDER, $"Scan-{outputFiles.Count}.jpeg");
                    _logger.Information("Captured Image from Wia: {OutputFilePath}", outputFile);
                    using var stream = new FileStream(outputFile, FileMode.Create);
                    image.Save(stream, ImageFileFormat.Jpeg, new ImageSaveOptions()
                    {
                        Quality = PixelTypeToQuality(config.PixelType),
                        PixelFormatHint = PixelTypeToPixelFormat(config.PixelType)
                    });
                    outputFiles.Add(outputFile);
                    // Each page image is disposed as soon as it has been written to its file.
                    image.Dispose();
                }

                _logger.Information("Finished scanning using Wia: {DeviceName}", deviceInfo.Name);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to scan using Wia");
                // Any exception returns a failure with no paths, even if some pages were already
                // saved; those files stay in the buffer folder.
                return Result.Fail("Failed to capture an image from the device. " + ex.Message);
            }
            finally
            {
                IsCapturing = false;
            }

            // A scan that ends with no pages, for example when every page was blank and excluded,
            // is a failure rather than an empty success.
            if (outputFiles.Count == 0)
            {
                return Result.Fail("No images were captured from the device.");
            }

            // The list converts implicitly to a successful Result carrying the paths.
            return outputFiles;
        }

        /// <summary>
        /// Any pixel type other than BlackWhite and Gray falls to color. The other two mappers use
        /// the same fallback, so bit depth, pixel format and JPEG quality (60, 75, 80) stay
        /// consistent for each type.
        /// </summary>
        private static BitDepth PixelTypeToBitDepth(PixelType pixelType)
        {
            return pixelType switch
            {
                PixelType.BlackWhite => BitDepth.BlackAndWhite,
                PixelType.Gray => BitDepth.Grayscale,
                _ => BitDepth.Color
            };
        }

        private static ImagePixelFormat PixelTypeToPixelFormat(PixelType pixelType)
        {
            return pixelType switch
            {
                PixelType.BlackWhite => ImagePixelFormat.BW1,
                PixelType.Gray => ImagePixelFormat.Gray8,
                _ => ImagePixelFormat.RGB24
            };
        }

        private static int PixelTypeToQuality(PixelType pixelType)
        {
            return pixelType switch
            {
                PixelType.BlackWhite => 60,
                PixelType.Gray => 75,
                _ => 80
            };
        }

        /// <summary>
        /// Creates the folder when it is missing, so the file writes during the scan have a
        /// directory to write into. Only files are deleted; subdirectories are left in place.
        /// </summary>
        private void CleanScanBufferFolder()
        {
            if (Directory.Exists(AppConstants.SCAN_BUFFER_FOLDER))
            {
                var files = Directory.GetFiles(AppConstants.SCAN_BUFFER_FOLDER);
                foreach (var file in files)
                {
                    File.Delete(file);
                }
            }
            else
            {
                Directory.CreateDirectory(AppConstants.SCAN_BUFFER_FOLDER);
            }
        }

        public Task HeartbeatAsync()
        {
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            // Releases the shared scanning context; scan controllers are created per call and are
            // not held in fields.
            _scanningContext.Dispose();
        }
    }
}
