/*
 * Wraps one TWAIN session for acquiring images, in two modes. In live mode (StartDeviceAsync), the
 * source shows its own UI, and handlers that stay attached until StopDeviceAsync report pages
 * through the ImageCaptured and CaptureStatusChanged events. In one-shot mode (AcquireImageAsync),
 * local handlers write each page as a JPEG into the scan buffer folder, and the call awaits the
 * end of the transfer before returning the file paths. Both modes open the source through
 * SelectDevice, which sets _selectedDevice and IsCapturing. Both end in StopDeviceAsync, which
 * disables and closes the source and clears that state, and both turn each transfer into an OpenCV
 * Mat with GetImage.
 */
using Pelletec.NTwain;
using Pelletec.NTwain.Data;
using RenveLio.Models.Enums;
using RenveLio.Models.Events;
using RenveLio.Services;
using FluentResults;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.Http.Json;
using RenveLio.Models.Input;
using RenveLio.Models.Output;
using RenveLio.ValueObjects;
using OpenCvSharp;
using Sentry;
using System.Text.Json;

namespace RenveLio.Integrations
{
    /// <summary>
    /// Owns one TwainSession for its whole lifetime, and only one source is open at a time. The
    /// selected device, the capturing flag and the pending image info are shared by the public
    /// methods and the session event handlers.
    /// </summary>
    public class TwainIntegration : IDeviceIntegration, IDeviceScanner, IAsyncDisposable
    {
        private readonly Serilog.ILogger _logger;
        private readonly ILog _traceLogger;
        private readonly ISettingsService _settingsService;
        private readonly IWindowHandleService _windowHandleService;
        private readonly IOptions<JsonOptions> _jsonOptions;
        /// <summary>
        /// Non-null only between a successful SelectDevice and the next StopDeviceAsync. The
        /// persistent event handlers check it so that late events after a stop are ignored.
        /// </summary>
        private DeviceInfo? _selectedDevice;
        private readonly TwainSession _session;
        /// <summary>
        /// Holds the device list as of the last RefreshDevicesAsync. GetDevicesAsync hands out this
        /// same list instance.
        /// </summary>
        private readonly List<DeviceInfo> _devices = [];
        /// <summary>
        /// Set from each TransferReady event and cleared on stop. HandleMemoryXFer needs it to size
        /// the Mat, and GetImage logs it when decoding fails.
        /// </summary>
        private TWImageInfo? _incomingImageInfo;
        public event EventHandler<CaptureStatusEventArgs>? CaptureStatusChanged;
        public event EventHandler<ImageCapturedEventArgs>? ImageCaptured;

        /// <summary>
        /// Applies the TWAIN settings and opens the data source manager. Any failure while creating
        /// or opening the session is logged and not rethrown, so construction itself does not fail.
        /// </summary>
        public TwainIntegration(Serilog.ILogger logger, ILog traceLogger, ISettingsService settingsService, IWindowHandleService windowHandleService, IOptions<JsonOptions> jsonOptions)
        {
            _logger = logger;
            _traceLogger = traceLogger;
            _settingsService = settingsService;
            _windowHandleService = windowHandleService;
            _jsonOptions = jsonOptions;

            // The application identity is built from the entry assembly and declares the image and
            // audio data groups.
            var identity = TWIdentity.CreateFromAssembly(DataGroups.Image | DataGroups.Audio, System.Reflection.Assembly.GetEntryAssembly());

            var twainSettings = _settingsService.GetTwainSettings();

            // Set before the session is created, because the DSM choice is a process-wide platform
            // setting. UseLegacyDsm true means PreferNewDSM false.
            PlatformInfo.Current.PreferNewDSM = !twainSettings.UseLegacyDsm;

            _logger.Information($"Initializing Twain integration using Legacy DSM: {twainSettings.UseLegacyDsm}");

            PlatformInfo.Current.Log = traceLogger;

            try
            {
                // Focus and splash delay are applied to the session before Open, which loads the
                // data source manager. DisposeAsync closes it again.
                _session = new TwainSession(identity);
                _session.EnableWindowFocus = twainSettings.EnableWindowFocus;
                _session.SplashScreenDelayMs = twainSettings.SplashScreenDelayMs;
                _session.Open();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to initialize Twain session.");
            }


        }

        /// <summary>
        /// Set true by SelectDevice and false at the start of StopDeviceAsync. That makes a second
        /// stop return early.
        /// </summary>
        public bool IsCapturing { get; private set; }

        public DriverType DriverType { get; } = DriverType.Twain;

        /// <summary>
        /// Returns an empty list until RefreshDevicesAsync has run.
        /// </summary>
        public Task<IEnumerable<DeviceInfo>> GetDevicesAsync()
        {
            return Task.FromResult<IEnumerable<DeviceInfo>>(_devices);
        }

        public Task<Result> RefreshDevicesAsync()
        {
            _logger.Information("Refreshing Twain devices.");

            // Both values are nullable. A missing settings object gives null, which the `!= true`
            // tests below treat the same as disabled.
            var isNanoPixEnabled = _settingsService.GetNanoPixSettings()?.Enabled;
            var isSchickEnabled = _settingsService.GetSchickSettings()?.Enabled;

            _logger.Information($"Enabled Integrations filtered out - Schick: {isSchickEnabled}, NanoPix: {isNanoPixEnabled}");

            try
            {
                // The list is cleared and refilled on every refresh. An exception while
                // enumerating the session's sources is only logged, and the method still returns
                // Ok.
                _devices.Clear();
                // Sources whose names start with "WIA" are always left out. The other two name
                // prefixes are left out only when the matching integration setting has Enabled set
                // to true.
                _devices.AddRange(from d in _session
                                  where !d.Name.StartsWith("WIA")
                                  where isNanoPixEnabled != true || !d.Name.StartsWith("Eighteeth NanoPix")
                                  where isSchickEnabled != true || !d.Name.StartsWith("CDR Intra-oral X-Ray Acquisition")
                                  select new DeviceInfo()
                                  {
                                      Name = d.Name,
                                      DriverType = DriverType.Twain,
                                      Manufacturer = d.Manufacturer,
                                      ProductFamily = d.ProductFamily,
                                      Version = d.Version.ToString(),
                                  });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to refresh Twain devices. Please check TWAIN devices");
            }

            _logger.Information("Twain devices refreshed.");
            return Task.FromResult(Result.Ok());
        }


        /// <summary>
        /// Opens the source in live mode, shows the source's own UI and returns without waiting for
        /// images. Pages then arrive through Session_DataTransferred, and the capture ends through
        /// Session_SourceDisabled or Session_TransferError.
        /// </summary>
        public virtual async Task<Result> StartDeviceAsync(DeviceInfo deviceInfo)
        {
            // Selecting the device that is already selected returns Ok without reopening it. That
            // is why the handlers are first detached and then reattached below.
            var selectResult = await SelectDevice(deviceInfo);
            if (selectResult.IsFailed)
            {
                return selectResult;
            }

            // Taken off first, so a second start for the already selected device does not attach
            // the handlers twice.
            _session.TransferReady -= Session_TransferReady;
            _session.DataTransferred -= Session_DataTransferred;
            _session.SourceDisabled -= Session_SourceDisabled;
            _session.StateChanged -= Session_StateChanged;
            _session.TransferError -= Session_TransferError;
            _session.TransferReady += Session_TransferReady;
            _session.DataTransferred += Session_DataTransferred;
            _session.SourceDisabled += Session_SourceDisabled;
            _session.StateChanged += Session_StateChanged;
            _session.TransferError += Session_TransferError;

            // Native transfer is tried first, then File, then Memory. The first one the source
            // accepts is kept.
            SetPreferredTransferType(XferMech.Native, XferMech.File, XferMech.Memory);

            var autoDisable = false;
            var hWnd = _windowHandleService.GetHandle();
            // For the devices matched by ShouldAutoDisable, the source is enabled with
            // auto-disable and a zero window handle instead of the application window.
            if (ShouldAutoDisable(deviceInfo))
            {
                _logger.Information("Enabling Auto Disable");
                autoDisable = true;
                hWnd = IntPtr.Zero;
            }

            _session.CurrentSource.Enable(SourceEnableMode.ShowUI, false, autoDisable, hWnd);

            return Result.Ok();
        }

        /// <summary>
        /// Does nothing unless a device is selected and still capturing. It first disables the
        /// source and then closes it, and each step sits in its own try block, so a failure in one
        /// does not skip the other or the cleanup after them.
        /// </summary>
        public virtual Task<Result> StopDeviceAsync()
        {
            if (_selectedDevice == null || !IsCapturing)
            {
                return Task.FromResult(Result.Ok());
            }

            // Cleared before any TWAIN call, so a re-entrant call from SourceDisabled or
            // TransferError during this stop returns at the guard above.
            IsCapturing = false;

            // This is very finicky. If the session is not in the correct state, it will throw an exception
            try
            {
                // Disable is only attempted when the session reports the source as enabled or
                // further along.
                if (_session is { StateEx: >= State.SourceEnabled } && _session.CurrentSource != null)
                {
                    _session.CurrentSource.Disable();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Exception occurred while disabling Twain source");
            }

            try
            {
                // Close is only called once the state has dropped back to SourceOpened. If Disable
                // failed and the source is still enabled, the close is skipped.
                if (_session.StateEx == State.SourceOpened)
                {
                    _session.CurrentSource?.Close();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Exception occurred while closing Twain source");
            }

            // Clearing the device makes the persistent handlers ignore any event that arrives
            // before they are detached below. It also lets AcquireImageAsync pass its guard again.
            _selectedDevice = null;

            _session.TransferReady -= Session_TransferReady;
            _session.DataTransferred -= Session_DataTransferred;
            _session.SourceDisabled -= Session_SourceDisabled;
            _session.StateChanged -= Session_StateChanged;
            _session.TransferError -= Session_TransferError;

            _incomingImageInfo = null;
            _logger.Information("Twain device stopped.");

            return Task.FromResult(Result.Ok());
        }

        /// <summary>
        /// Runs one blocking acquisition. It opens the source, negotiates capabilities from config
        /// and enables the source with auto-disable. It then awaits the TaskCompletionSource that
        /// the local handlers complete, and returns the saved JPEG paths or a failed Result. The
        /// finally block always detaches the handlers and stops the device.
        /// </summary>
        public virtual async Task<Result<IEnumerable<string>>> AcquireImageAsync(DeviceInfo deviceInfo, AcquireImageConfig config, CancellationToken cancellationToken)
        {
            // Prevent any new acquisitions while the virtual capture is in progress
            if (_selectedDevice != null || _session.StateEx >= State.SourceEnabled)
            {
                return Result.Fail<IEnumerable<string>>($"Stop the other Twain capture before trying to use {deviceInfo.Name}.");
            }

            _logger.Information("Acquiring image from Twain device {deviceName}", deviceInfo.Name);

            var selectResult = await SelectDevice(deviceInfo);
            if (selectResult.IsFailed)
            {
                return selectResult;
            }

            // Completed by SourceDisabled, by an end-of-pages sequence error, by the state check
            // after Enable, or by cancellation. A transfer error or transfer cancel faults it with
            // an exception instead.
            var tcs = new TaskCompletionSource<bool>();
            var cancellationTokenRegistration = cancellationToken.Register(() => tcs.TrySetCanceled());

            var capturePaths = new List<string>();

            // Emptied before any page is saved, so the file names start again at Scan-0.
            CleanScanBufferFolder();
            void DataTransferredHandler(object? sender, DataTransferredEventArgs e)
            {
                // The Mat is disposed once its JPEG is written. Only the path leaves this handler.
                using var bitmap = GetImage(e);
                if (bitmap != null)
                {
                    // Save the image to a file
                    var filePath = Path.Combine(AppConstants.SCAN_BUFFER_FOLDER, $"Scan-{capturePaths.Count}.jpeg");
                    // JPEG quality depends on the requested pixel type. Black and white uses 60,
                    // gray 75, and any other type 80.
                    var quality = config.PixelType switch
                    {
                        PixelType.BlackWhite => 60,
                        PixelType.Gray => 75,
                        _ => 80
                    };
                    bitmap.SaveImage(filePath, new ImageEncodingParam(ImwriteFlags.JpegQuality, quality));

                    capturePaths.Add(filePath);
                }
            }

            void SourceDisabledHandler(object? sender, EventArgs e) => tcs.TrySetResult(true);
            void TransferErrorHandler(object? sender, TransferErrorEventArgs e)
            {
                // An error without an exception carries only its return code. A sequence error
                // after a failure marks the end of the pages, as Session_TransferError reads it.
                if (e.Exception == null && e.ReturnCode == ReturnCode.Failure && e.SourceStatus.ConditionCode == ConditionCode.SeqError)
                {
                    tcs.TrySetResult(true);
                    return;
                }

                tcs.TrySetException(e.Exception ?? new Exception($"Twain transfer error. ReturnCode: {e.ReturnCode}"));
            }
            // Faults the wait with OperationCanceledException, which the catch below reports as a
            // cancelled request. StopOnTransferError is set back to false in the finally block.
            void TransferCanceledHandler(object? sender, TransferCanceledEventArgs e)
            {
                _session.StopOnTransferError = true;
                tcs.TrySetException(new OperationCanceledException());
            }

            // Added after SelectDevice succeeds and before Enable, so no transfer event of this
            // acquisition can be missed.
            _session.DataTransferred += DataTransferredHandler;
            _session.SourceDisabled += SourceDisabledHandler;
            _session.TransferError += TransferErrorHandler;
            _session.TransferCanceled += TransferCanceledHandler;

            Result<IEnumerable<string>> result;
            try
            {
                try
                {
                    // Unlike live mode, File is preferred over Native here, and Memory is not
                    // offered. The transfer mechanism is negotiated before the other capabilities
                    // are set from config.
                    SetPreferredTransferType(XferMech.File, XferMech.Native);
                    SetCapabilitiesFromConfig(config);
                    // Auto-disable is passed as true, so the source disables itself after its
                    // transfers. That raises SourceDisabled and completes the wait.
                    _session.CurrentSource.Enable(config.ShowUI ? SourceEnableMode.ShowUI : SourceEnableMode.NoUI, false, true, _windowHandleService.GetHandle());

                    // If the source is no longer enabled there is nothing to wait for.
                    if (_session.StateEx <= State.SourceOpened)
                    {
                        tcs.TrySetResult(true);
                    }

                    // A cancelled token ends this await with TaskCanceledException. That type
                    // derives from OperationCanceledException, so it reaches the cancellation
                    // catch below.
                    await tcs.Task;
                    _logger.Information("Image captured from Twain device {deviceName}", deviceInfo.Name);

                    // A finished transfer that saved no pages is still reported as a failure.
                    if (capturePaths.Count == 0)
                    {
                        result = Result.Fail<IEnumerable<string>>("No images were captured from the device.");
                    }
                    else
                    {
                        // FluentResults converts the list implicitly into a successful Result.
                        result = capturePaths;
                    }
                }
                catch (OperationCanceledException)
                {
                    _logger.Information("Capture request was cancelled");
                    result = Result.Fail<IEnumerable<string>>("The capture request was cancelled.");
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Failed to capture image from Twain device {deviceName}", deviceInfo.Name);
                    result = Result.Fail<IEnumerable<string>>("Failed to capture an image from the device. Please try again.");
                }
            }
            finally
            {
                // Runs on success, failure and cancellation alike. Detaching first keeps later
                // session events from touching this call's list or its completed task.
                _session.DataTransferred -= DataTransferredHandler;
                _session.SourceDisabled -= SourceDisabledHandler;
                _session.TransferError -= TransferErrorHandler;
                _session.TransferCanceled -= TransferCanceledHandler;
                _session.StopOnTransferError = false;

                // Disables and closes the source and clears _selectedDevice, so the guard at the
                // top lets the next acquisition through.
                await StopDeviceAsync();
                await cancellationTokenRegistration.DisposeAsync();
            }

            return result;
        }

        /// <summary>
        /// Deletes only the files directly in the scan buffer folder. Files that cannot be deleted
        /// are left in place, and the folder is created if it does not exist.
        /// </summary>
        private void CleanScanBufferFolder()
        {
            // Delete the folder and all its files if it exists
            if (Directory.Exists(AppConstants.SCAN_BUFFER_FOLDER))
            {
                foreach (var file in Directory.GetFiles(AppConstants.SCAN_BUFFER_FOLDER))
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch (Exception)
                    {
                        // Ignore any file deletion issues
                    }
                }
            }
            else
            {
                Directory.CreateDirectory(AppConstants.SCAN_BUFFER_FOLDER);
            }
        }

        /// <summary>
        /// Resets the transfer mechanism when the source allows it, then tries each mechanism in
        /// the given order and stops at the first one that returns Success. If none is accepted,
        /// the source keeps its reset or current value, which is logged afterward.
        /// </summary>
        private void SetPreferredTransferType(params XferMech[] preferredOrderedXferMeches)
        {
            if (preferredOrderedXferMeches.Length == 0)
            {
                return;
            }

            // Relies on SelectDevice having opened a source, so CurrentSource is set.
            var cap = _session.CurrentSource.Capabilities;

            if (cap.ICapXferMech.CanSet)
            {
                if (cap.ICapXferMech.CanReset)
                {
                    cap.ICapXferMech.Reset();
                }
                foreach (var mech in preferredOrderedXferMeches)
                {
                    if (cap.ICapXferMech.SetValue(mech) == ReturnCode.Success)
                    {
                        _logger.Information($"Successfully negotiated Transfer Mechanism: {mech}");
                        break;
                    }
                }
            }
            else
            {
                _logger.Warning("Unable to set Transfer Mechanism Capability.");
            }

            var currentMech = cap.ICapXferMech.GetCurrent();
            _logger.Information($"Current Transfer Mechanism: {currentMech}");

            // Negotiate preferred File Format
            if (cap.ICapImageFileFormat.CanSet)
            {
                var supportedFormats = cap.ICapImageFileFormat.GetValues();
                // The file format matters only for file transfers. PNG is preferred, then JFIF,
                // BMP and TIFF, and if none of these is supported the source's format is left as
                // it is.
                if (supportedFormats.Contains(FileFormat.Png))
                {
                    cap.ICapImageFileFormat.SetValue(FileFormat.Png);
                }
                else if (supportedFormats.Contains(FileFormat.Jfif))
                {
                    cap.ICapImageFileFormat.SetValue(FileFormat.Jfif);
                }
                else if (supportedFormats.Contains(FileFormat.Bmp))
                {
                    cap.ICapImageFileFormat.SetValue(FileFormat.Bmp);
                }
                else if (supportedFormats.Contains(FileFormat.Tiff))
                {
                    cap.ICapImageFileFormat.SetValue(FileFormat.Tiff);
                }
            }
        }

        /// <summary>
        /// Each capability is written only if the source reports it as settable. Anything it cannot
        /// set keeps the source's current value.
        /// </summary>
        private void SetCapabilitiesFromConfig(AcquireImageConfig config)
        {
            var cap = _session.CurrentSource.Capabilities;

            // The pixel type is set only when the source lists the requested value among its
            // supported ones.
            if (cap.ICapPixelType.CanSet && cap.ICapPixelType.GetValues().Contains(config.PixelType))
            {
                cap.ICapPixelType.SetValue(config.PixelType);
            }

            // The requested resolution is converted from int through float to TWFix32, and it must
            // be among the X resolution values before SetClosest is applied to both X and Y.
            if (cap.ICapXResolution.CanSet && cap.ICapXResolution.GetValues().Contains((TWFix32)(float)config.Resolution))
            {
                SetClosest(cap.ICapXResolution, config.Resolution);
                SetClosest(cap.ICapYResolution, config.Resolution);
            }

            // Only written when the config asks for blank-page discarding, so BlankPage.Auto is
            // the value that reaches the source here.
            if (config.AutoDiscardBlankPages && cap.ICapAutoDiscardBlankPages.CanSet)
            {
                cap.ICapAutoDiscardBlankPages.SetValue(config.AutoDiscardBlankPages ? BlankPage.Auto : BlankPage.Disable);
            }

            // The feeder and duplex are written explicitly as true or false, so a false in the
            // config turns them off on the source.
            if (cap.CapAutoFeed.CanSet)
            {
                cap.CapAutoFeed.SetValue(config.UseAutoDocumentFeeder ? BoolType.True : BoolType.False);
            }

            if (cap.CapDuplexEnabled.CanSet)
            {
                cap.CapDuplexEnabled.SetValue(config.UseDuplex ? BoolType.True : BoolType.False);
            }
        }

        /// <summary>
        /// Writes the supported value nearest to the requested one. If the capability cannot be
        /// read, or it reports no values, the requested value is written as is. For supported
        /// values 150, 300 and 600 and a request of 400, the distances are 250, 100 and 200, so 300
        /// is chosen.
        /// </summary>
        private void SetClosest(ICapWrapper<TWFix32> cap, int value)
        {
            if (!cap.CanGet)
            {
                cap.SetValue((TWFix32)(float)value);
                return;
            }

            var validValues = cap.GetValues().ToList();
            if (validValues.Count == 0)
            {
                cap.SetValue((TWFix32)(float)value);
                return;
            }

            // OrderBy is stable, so on a tie the value that comes first in the source's list wins.
            var closest = validValues.OrderBy(v => MathF.Abs((float)v - value)).First();
            cap.SetValue(closest);
        }

        /// <summary>
        /// Opens the requested source by name after closing any previous one. On success it records
        /// the device and sets IsCapturing. The device is refused while the session is at
        /// TransferReady or further along.
        /// </summary>
        private async Task<Result> SelectDevice(DeviceInfo deviceInfo)
        {
            if (_selectedDevice == deviceInfo)
            {
                return Result.Ok();
            }

            if (_session.StateEx >= State.TransferReady)
            {
                _logger.Error("Attempted to start a session while an existing session was in progress. State: {state}", _session.State);
                return Result.Fail($"Device {deviceInfo.Name} is currently in use or unavailable.");
            }

            // Close any existing session
            await StopDeviceAsync();

            _logger.Information("Selecting Twain source {name}", deviceInfo.Name);
            try
            {
                // A non-Success return code is turned into a failed Result rather than an
                // exception.
                var status = _session.OpenSource(deviceInfo.Name);
                if (status != ReturnCode.Success)
                {
                    _logger.Error("Failed to call OpenSource with status {status}", status);
                    return Result.Fail($"Device {deviceInfo.Name} is not available. Status is {status}");
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Exception occurred while opening Twain source");
                return Result.Fail($"Device {deviceInfo.Name} is not available.");
            }

            _logger.Information("Selected Twain source");
            _selectedDevice = deviceInfo;
            // Also set for one-shot acquisitions. Without it, the StopDeviceAsync in
            // AcquireImageAsync's finally block would return at its guard and leave the source
            // open.
            IsCapturing = true;

            return Result.Ok();
        }

        /// <summary>
        /// Keeps the pending image info for the next page. It is overwritten before every transfer.
        /// </summary>
        private void Session_TransferReady(object? sender, TransferReadyEventArgs e)
        {
            _logger.Information($"Transfer Ready ==> Pending Count: {e.PendingTransferCount}");

            _incomingImageInfo = e.PendingImageInfo;
            if (_incomingImageInfo != null)
            {
                _logger.Information($"Transfer Ready ==> ImageInfo: {_incomingImageInfo.ImageWidth}x{_incomingImageInfo.ImageLength}x{_incomingImageInfo.BitsPerPixel}");
            }
        }

        /// <summary>
        /// Live-mode page handler. It decodes the transfer and passes the Mat to ImageCaptured
        /// subscribers without disposing it here. If decoding fails, it reports an Error status
        /// instead.
        /// </summary>
        private void Session_DataTransferred(object? sender, DataTransferredEventArgs e)
        {
            _logger.Information("Session_DataTransferred. TransferType: {transferType}, FileDataPath: {fileDataPath}, ImageFileFormat: {imageFileFormat}",
                e.TransferType,
                e.FileDataPath,
                e.ImageFileFormat);

            if (_selectedDevice == null)
            {
                _logger.Warning("Stop was called in the middle of a capture.");
                return;
            }

            var bitmap = GetImage(e);
            if (bitmap != null)
            {
                RaiseImageCaptured(new ImageCapturedEventArgs(_selectedDevice, bitmap));
            }
            else
            {
                RaiseCaptureStatusChanged(new CaptureStatusEventArgs(DriverType, _selectedDevice.Name, CaptureState.Error, "Twain device returned an unsupported image format. Please contact Contoso support."));
                _logger.Error("Failed to get bitmap from Twain device {deviceName}", _selectedDevice.Name);
            }
        }

        /// <summary>
        /// Raises Finished, then queues StopDeviceAsync on the current thread's dispatcher instead
        /// of calling it inside the TWAIN event.
        /// </summary>
        private void Session_SourceDisabled(object? sender, EventArgs e)
        {
            _logger.Information("Twain device SourceDisabled");
            if (_selectedDevice == null)
            {
                return;
            }

            RaiseCaptureStatusChanged(new CaptureStatusEventArgs(DriverType, _selectedDevice.Name, CaptureState.Finished));
            System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(new Func<Task<Result>>(() => StopDeviceAsync()));
        }

        /// <summary>
        /// Maps session states to capture states. Transferring becomes Capturing, and TransferReady
        /// and SourceEnabled both become Ready. Other states raise nothing.
        /// </summary>
        private void Session_StateChanged(object? sender, EventArgs e)
        {
            _logger.Debug($"State Changed =>  State: {_session.State}, StateEx: {_session.StateEx}");

            if (_selectedDevice == null)
            {
                _logger.Information("Stop was called in the middle of a capture.");
                return;
            }

            if (_session.StateEx == State.Transferring)
            {
                _logger.Information("Twain device is transferring");
                RaiseCaptureStatusChanged(new CaptureStatusEventArgs(DriverType, _selectedDevice.Name, CaptureState.Capturing));
            }
            else if (_session.StateEx == State.TransferReady)
            {
                _logger.Information("Twain device is transfer ready");
                RaiseCaptureStatusChanged(new CaptureStatusEventArgs(DriverType, _selectedDevice.Name, CaptureState.Ready));
            }
            else if (_session.StateEx == State.SourceEnabled)
            {
                _logger.Information("Twain device is source enabled");
                RaiseCaptureStatusChanged(new CaptureStatusEventArgs(DriverType, _selectedDevice.Name, CaptureState.Ready));
            }
        }

        /// <summary>
        /// Logged even when no device is selected. A failure with a sequence error condition code
        /// ends the capture as Finished. Any other error raises an Error status carrying the
        /// exception message, which may be null.
        /// </summary>
        private void Session_TransferError(object? sender, TransferErrorEventArgs e)
        {
            _logger.Error(e.Exception, "Twain device transfer error. ReturnCode: {returnCode}", e.ReturnCode);

            if (_selectedDevice != null)
            {
                if (e.ReturnCode == ReturnCode.Failure && e.SourceStatus.ConditionCode == ConditionCode.SeqError)
                {
                    // This will always occur when the hardware scanner is finished scanning all pages.
                    RaiseCaptureStatusChanged(new CaptureStatusEventArgs(DriverType, _selectedDevice.Name, CaptureState.Finished));
                    StopDeviceAsync();
                }
                else
                {
                    RaiseCaptureStatusChanged(new CaptureStatusEventArgs(DriverType, _selectedDevice.Name, CaptureState.Error, e.Exception?.Message));
                }
            }
        }

        /// <summary>
        /// Uses the first data form the transfer carries, checked in this order: native data, then
        /// a file path, then a memory stream. Decode exceptions are logged, reported to Sentry and
        /// give null. Callers get either a non-empty Mat or null.
        /// </summary>
        private Mat? GetImage(DataTransferredEventArgs e)
        {
            Mat? bitmap = null;
            if (e.NativeData != IntPtr.Zero)
            {
                using (var stream = e.GetNativeImageStream())
                {
                    try
                    {
                        bitmap = Mat.FromStream(stream, ImreadModes.Unchanged);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "Exception generating image from Native Stream");
                        SentrySdk.CaptureException(ex);
                    }
                }
            }
            else if (!string.IsNullOrEmpty(e.FileDataPath))
            {
                try
                {
                    // OpenCV's ImRead returns an empty Mat for a file it cannot read, and the
                    // empty check below catches that.
                    bitmap = Cv2.ImRead(e.FileDataPath, ImreadModes.Unchanged);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Exception generating image from FilePath " + e.FileDataPath);
                    SentrySdk.CaptureException(ex);
                }
            }
            else if (e.MemoryStream != null)
            {
                try
                {
                    bitmap = HandleMemoryXFer(e);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Exception generating image from Memory Stream");
                    SentrySdk.CaptureException(ex);
                }
                finally
                {
                    // The memory stream is disposed whether decoding succeeded or failed.
                    e.MemoryStream.Dispose();
                }
            }

            // An image that cannot be decoded comes back as an empty Mat, not null.
            if (bitmap?.Empty() == true)
            {
                bitmap.Dispose();
                bitmap = null;
            }

            if (bitmap == null)
            {
                _logger.Warning("Failed to get bitmap from Twain device.\nHas NativeData: {nativeData}, FileDataPath: {fileDataPath}, Has MemoryStream: {memoryStream}, Format: {imageFormat}",
                    e.NativeData != IntPtr.Zero,
                    e.FileDataPath,
                    e.MemoryStream != null,
                    e.ImageFileFormat);
                // The image info is serialized with the application's JSON options for the
                // diagnostic log. The info stored at TransferReady is preferred over the one on
                // the event.
                _logger.Warning("ImageInfo: {imageInfo}", JsonSerializer.Serialize(_incomingImageInfo ?? e.ImageInfo, _jsonOptions.Value.SerializerOptions));
            }

            return bitmap;
        }

        /// <summary>
        /// Builds a Mat from raw memory-transfer bytes. Its size comes from the image info, and its
        /// element type from bits per pixel and samples per pixel. Pairs not in the table give
        /// null.
        /// </summary>
        private Mat? HandleMemoryXFer(DataTransferredEventArgs e)
        {
            var imageInfo = _incomingImageInfo ?? e.ImageInfo;
            if (imageInfo == null)
            {
                _logger.Error("ImageInfo is null for Memory transfer.");
                return null;
            }

            // For example, 24 bits with 3 samples maps to CV_8UC3, and 16 bits with 1 sample maps
            // to CV_16UC1.
            int bitsPerPixel = imageInfo.BitsPerPixel;
            int samplesPerPixel = imageInfo.SamplesPerPixel;

            MatType? matType = (bitsPerPixel, samplesPerPixel) switch
            {
                (8, 1) => MatType.CV_8UC1,     // Grayscale
                (24, 3) => MatType.CV_8UC3,    // RGB
                (32, 4) => MatType.CV_8UC4,    // RGBA
                (16, 1) => MatType.CV_16UC1,   // 16-bit Grayscale
                (16, 3) => MatType.CV_16UC3,   // 16-bit RGB
                (16, 4) => MatType.CV_16UC4,   // 16-bit RGBA
                _ => null
            };

            if (matType == null)
            {
                _logger.Error("Unsupported image format during Memory Transfer. BitsPerPixel: {bitsPerPixel}, SamplesPerPixel: {samplesPerPixel}", bitsPerPixel, samplesPerPixel);
                return null;
            }

            // Create Mat
            Mat bitmap = new Mat(imageInfo.ImageLength, imageInfo.ImageWidth, matType.Value);

            // Copy raw pixel data
            byte[] rawData = e.MemoryStream.ToArray();

            // The copy is capped at the smaller of the stream length and the Mat buffer. A 100 by
            // 50 CV_8UC3 Mat holds 15000 bytes, so a longer stream is cut off there, and a shorter
            // one leaves the rest of the buffer as allocated.
            var byteCount = (int)Math.Min(rawData.Length, bitmap.Total() * bitmap.ElemSize());
            System.Runtime.InteropServices.Marshal.Copy(rawData, 0, bitmap.Data, byteCount);

            // If we are in RGB color order, we need to convert it to BGR order becuase thats what OpenCV uses.
            if (imageInfo.PixelType == PixelType.RGB)
            {
                // The conversion is done in place. Three samples use RGB2BGR, and otherwise
                // RGBA2BGRA is used.
                Cv2.CvtColor(bitmap, bitmap, samplesPerPixel == 3 ? ColorConversionCodes.RGB2BGR : ColorConversionCodes.RGBA2BGRA);
            }

            return bitmap;
        }

        /// <summary>
        /// Matches the device by substrings of its name. A match makes StartDeviceAsync enable
        /// auto-disable with no window handle.
        /// </summary>
        private bool ShouldAutoDisable(DeviceInfo deviceInfo)
        {
            return deviceInfo.Name.Contains("Ajat Dental Software") || deviceInfo.Name.Contains("CS Intraoral Camera");
        }

        /// <summary>
        /// Stops any open source before closing the session that the constructor opened. Exceptions
        /// are logged and not rethrown.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            try
            {
                await StopDeviceAsync();
                // Closes the data source manager that the constructor opened.
                _session?.Close();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Exception occurred while disposing of TwainIntegration");
            }
        }

        // TWAIN does not require a heartbeat
        public Task HeartbeatAsync() => Task.CompletedTask;

        /// <summary>
        /// Subscribers run synchronously on the thread that raised the session event.
        /// </summary>
        protected void RaiseCaptureStatusChanged(CaptureStatusEventArgs args)
        {
            CaptureStatusChanged?.Invoke(this, args);
        }

        /// <summary>
        /// The Mat passed in the arguments is not disposed after the subscribers return.
        /// </summary>
        protected void RaiseImageCaptured(ImageCapturedEventArgs args)
        {
            ImageCaptured?.Invoke(this, args);
        }
    }
}
