/*
 * Drives a sensor through the detector SDK and turns its images into 8-bit inverted frames for the
 * rest of the application. Devices are the subfolders of the sensors folder, and each folder path
 * serves as both the device ID and the SDK working directory. StartDeviceAsync creates and
 * connects a Detector, then starts a background loop that checks connection and detector state
 * once a second and raises CaptureStatusChanged when either changes. Image data arrives through
 * the SDK callback, and ProcessImage normalizes, inverts and masks it before raising
 * ImageCaptured. StopDeviceAsync cancels the shared token, waits for polling to end, then
 * disconnects and disposes the detector.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

using Pelletec.Integration.NanoPix;
using RenveLio.Models.Enums;
using RenveLio.Models.Events;
using RenveLio.Models.Output;
using RenveLio.Services;
using RenveLio.ValueObjects;
using FluentResults;
using iDetector;
using OpenCvSharp;
using Serilog;

namespace RenveLio.Integrations
{
    /// <summary>
    /// Holds at most one running device at a time; _detector, _cancellationTokenSource,
    /// _pollingTask and _deviceInfo together describe it and are set anew by each StartDeviceAsync.
    /// </summary>
    public class NanoPixIntegration : IDeviceIntegration
    {
        private readonly ILogger _logger;
        private ISettingsService _settingsService;

        /// <summary>
        /// Loaded in the constructor and reloaded only when settings for this driver type change;
        /// GetDevicesAsync reads Enabled from it.
        /// </summary>
        private NanoPixSettings? _nanoPixSettings;
        /// <summary>
        /// Non-null while a device is started; StartDeviceAsync stops the current device first when
        /// this is set, and StopDeviceAsync disposes and clears it.
        /// </summary>
        private Detector? _detector;
        /// <summary>
        /// One token is shared by the connect retry loop and the polling loop, so cancelling it
        /// ends both.
        /// </summary>
        private CancellationTokenSource? _cancellationTokenSource;
        /// <summary>
        /// Holds the continuation of the polling loop, so awaiting it waits for polling and its
        /// final log line to finish.
        /// </summary>
        private Task? _pollingTask;
        /// <summary>
        /// Its Name labels status events, and it is passed with every captured image; once it is
        /// cleared on stop, later callbacks fall back to the driver type name.
        /// </summary>
        private DeviceInfo? _deviceInfo;

        /// <summary>
        /// The deadline is checked only before each connect attempt, so an attempt started just
        /// before it still runs to its end.
        /// </summary>
        private const long INITIALIZE_SENSOR_TIMEOUT_SEC = 10;

        #region IDeviceIntegration Implementation

        public bool IsCapturing { get; private set; }

        public DriverType DriverType => DriverType.NanoPix;

        public event EventHandler<CaptureStatusEventArgs>? CaptureStatusChanged;
        public event EventHandler<ImageCapturedEventArgs>? ImageCaptured;

        /// <summary>
        /// The handler is attached and the sensors folder is created before settings are loaded, so
        /// GetDevicesAsync has a folder to enumerate.
        /// </summary>
        public NanoPixIntegration(ILogger logger, ISettingsService settingsService)
        {
            _logger = logger;
            _settingsService = settingsService;
            _settingsService.SettingsChanged += SettingsService_SettingsChanged;

            EnsureNanoPixSensorsFolderExists();

            _nanoPixSettings = _settingsService.GetNanoPixSettings();
        }

        /// <summary>
        /// Lists one device per subfolder, with the folder name as display name and the full path
        /// as DeviceId. Returns an empty list when the integration is disabled or when enumeration
        /// throws here.
        /// </summary>
        public Task<IEnumerable<DeviceInfo>> GetDevicesAsync()
        {
            if (!_nanoPixSettings!.Enabled)
            {
                return Task.FromResult(Enumerable.Empty<DeviceInfo>());
            }

            try
            {
                var sensorFolders = Directory.EnumerateDirectories(AppConstants.NANOPIX_SENSORS_FOLDER);
                // Select is deferred, so the DeviceInfo objects are built each time the caller
                // enumerates the result.
                var deviceList = sensorFolders.Select(path => new DeviceInfo
                {
                    DriverType = DriverType.NanoPix,
                    Name = Path.GetFileName(path),
                    DeviceId = path
                });

                return Task.FromResult(deviceList);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "NanoPixIntegration => Exception retrieving NanoPix devices.");
                return Task.FromResult(Enumerable.Empty<DeviceInfo>());
            }
        }

        /// <summary>
        /// Nothing to do here; connection health is watched by PollSensorState while a device runs.
        /// </summary>
        public Task HeartbeatAsync()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Succeeds without rescanning, because GetDevicesAsync reads the folder afresh on each
        /// call.
        /// </summary>
        public Task<Result> RefreshDevicesAsync()
        {
            return Task.FromResult(Result.Ok());
        }

        /// <summary>
        /// Stops any running device, initializes the sensor in the device's folder, starts polling
        /// without awaiting it, and marks capture as running. Returns a failed Result when DeviceId
        /// is empty, when initialization yields null, or when anything throws.
        /// </summary>
        public async Task<Result> StartDeviceAsync(DeviceInfo deviceInfo)
        {
            if (_detector != null)
            {
                await StopDeviceAsync();
            }

            try
            {
                _deviceInfo = deviceInfo;

                // DeviceId is the sensor folder path produced by GetDevicesAsync.
                var workingDir = deviceInfo.DeviceId;
                if (string.IsNullOrEmpty(workingDir))
                {
                    _logger.Error($"NanoPixIntegration => Missing Device ID, cannot use device {deviceInfo.Name}");
                    return Result.Fail($"Failed to locate working directory for device {deviceInfo.Name}");
                }

                _logger.Debug($"NanoPixIntegration => Starting device {deviceInfo.Name} with working folder {workingDir}");
                // A fresh token source for each start, because the previous one is left cancelled
                // by StopDeviceAsync.
                _cancellationTokenSource = new CancellationTokenSource();

                // The token lets a concurrent stop cut the connect retries short.
                _detector = await InitializeSensor(workingDir, _cancellationTokenSource.Token);
                if (_detector == null)
                {
                    return Result.Fail("Error initializing sensor. Make sure sensor is connected.");
                }

                // Not awaited, because the loop runs until the token is cancelled. The
                // continuation runs however polling ends, and it is this continuation that
                // _pollingTask holds.
                _pollingTask = PollSensorState(deviceInfo, _detector, _cancellationTokenSource.Token).ContinueWith((t) =>
                {
                    _logger.Debug("NanoPixIntegration: Finished polling");
                });

                IsCapturing = true;
                _logger.Information($"NanoPixIntegration => Sensor {deviceInfo.Name} is capturing.");
                return Result.Ok();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"NanoPixIntegration => Exception starting NanoPix device {deviceInfo.Name}");
                return Result.Fail($"Error starting device {deviceInfo.Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Also runs with no device started: it still raises a Finished status named after the
        /// driver type and resets IsCapturing.
        /// </summary>
        public async Task<Result> StopDeviceAsync()
        {
            try
            {
                // Cancelling first ends the polling loop, which is waited for before the detector
                // is disconnected and disposed.
                _cancellationTokenSource?.Cancel();
                await (_pollingTask ?? Task.CompletedTask);

                if (_detector != null)
                {
                    _logger.Debug("NanoPixIntegration => Stopping Device");
                    // The disconnect result is only logged; disposal goes ahead whatever it
                    // returns.
                    var rc = _detector.SyncInvoke((int)Detector.Commands.CMD_DISCONNECT, 20000);
                    _logger.Debug($"NanoPixIntegration => Disconnect result: {rc}");

                    _detector.Dispose();
                    _detector = null;
                }

                // The name is taken before _deviceInfo is cleared, so the Finished event and the
                // log both carry it.
                var name = _deviceInfo?.Name ?? DriverType.ToString();
                CaptureStatusChanged?.Invoke(this,
                    new CaptureStatusEventArgs(DriverType, name, CaptureState.Finished));

                IsCapturing = false;
                _deviceInfo = null;
                _logger.Information($"NanoPixIntegration => Sensor {name} has stopped capturing.");

                return Result.Ok();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "NanoPixIntegration => Exception stopping NanoPix device");
                return Result.Fail($"Error stopping device: {ex.Message}");
            }
        }

        #endregion // IDeviceIntegration Implementation

        #region Private methods

        /// <summary>
        /// CreateDirectory does nothing when the folder already exists. Failures are logged rather
        /// than thrown, so construction continues.
        /// </summary>
        private void EnsureNanoPixSensorsFolderExists()
        {
            var folderPath = AppConstants.NANOPIX_SENSORS_FOLDER;

            try
            {
                Directory.CreateDirectory(folderPath);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"NanoPixIntegration => Exception creating folder {folderPath}");
            }
        }

        /// <summary>
        /// Reloads only for events about this driver type; a null driverType does not match, so it
        /// is ignored.
        /// </summary>
        private void SettingsService_SettingsChanged(object? sender, DriverType? driverType)
        {
            if (driverType != DriverType)
            {
                return;
            }

            _nanoPixSettings = _settingsService.GetNanoPixSettings();
        }

        /// <summary>
        /// Receives every SDK event but handles only event 1001. For that event it copies the image
        /// out of native memory into a Mat and processes it at once, reporting Capturing first and
        /// Error if reading fails.
        /// </summary>
        private void OnSdkCallback(int nEventID, int nEventLevel, string strMsg, int nParam1, int nParam2, int nPtrParamLen, nint pParam)
        {
            _logger.Debug($"NanoPixIntegration => SDK Callback EventID: {nEventID}, Message: {strMsg}");
            if (nEventID == 1001) // Data ready event
            {
                _logger.Information("Detected new image");
                CaptureStatusChanged?.Invoke(this,
                        new CaptureStatusEventArgs(DriverType, _deviceInfo?.Name ?? DriverType.ToString(), CaptureState.Capturing, "Reading image..."));
                try
                {
                    // pParam points to the SDK image structure, whose pixel buffer is read as
                    // width*height 16-bit values, row by row.
                    IRayImage img = Marshal.PtrToStructure<IRayImage>(pParam);
                    int width = img.nWidth;
                    int height = img.nHeight;

                    // short is used because Marshal.Copy has no ushort overload; the bit patterns
                    // match the unsigned values stored in the CV_16UC1 Mat, and the copy means the
                    // Mat does not point at native memory.
                    short[] flatData = new short[width * height];
                    Marshal.Copy(img.pData, flatData, 0, flatData.Length);

                    Mat m = new(height, width, MatType.CV_16UC1);
                    m.SetArray(flatData);
                    // ProcessImage finishes synchronously, so discarding its task loses nothing.
                    // Because it is not async, any exception it throws reaches the catch below.
                    _ = ProcessImage(m);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "NanoPixIntegration => Exception reading image buffer");
                    CaptureStatusChanged?.Invoke(this,
                        new CaptureStatusEventArgs(DriverType, _deviceInfo?.Name ?? DriverType.ToString(), CaptureState.Error, "An error was encountered reading the image."));
                }
            }
        }

        /// <summary>
        /// Creates the detector bound to the working folder and callback, connects with retries,
        /// then sets correction options. Every failure path disposes the detector and returns null,
        /// so the caller only ever receives a detector that has passed every step.
        /// </summary>
        private async Task<Detector?> InitializeSensor(string workingDir, CancellationToken cancellationToken)
        {
            Detector? detector = null;
            try
            {
                detector = new();

                int rc = detector.Create(workingDir, OnSdkCallback);
                if (rc != 0)
                {
                    _logger.Error($"NanoPixIntegration => Error creating device: {rc}");
                    detector.Dispose();
                    return null;
                }

                // Try to connect to sensor
                DateTime expiredTimeout = DateTime.Now + TimeSpan.FromSeconds(INITIALIZE_SENSOR_TIMEOUT_SEC);
                while (!cancellationToken.IsCancellationRequested && (DateTime.Now < expiredTimeout))
                {
                    _logger.Information("NanoPixIntegration => Trying to connected to sensor...");

                    // Each attempt starts with a disconnect whose result is ignored, so the
                    // connect begins from a disconnected state.
                    detector.SyncInvoke((int)Detector.Commands.CMD_DISCONNECT, 20000);

                    rc = detector.SyncInvoke((int)Detector.Commands.CMD_CONNECT, 20000);
                    if (rc == 0)
                    {
                        _logger.Information("NanoPixIntegration => Connected to sensor");
                        break;
                    }

                    // If cancellation happens during this delay, it throws TaskCanceledException.
                    // The outer catch then disposes the detector, and the method returns null.
                    await Task.Delay(200, cancellationToken);
                }

                // rc holds the last connect result, so it is nonzero when the loop ended on the
                // deadline after failed attempts.
                if (rc != 0)
                {
                    _logger.Error($"NanoPixIntegration => Error connecting to device: {rc}");
                    detector.Dispose();
                    return null;
                }

                // Passed unchanged to the correction-options command; a nonzero reply fails
                // initialization.
                const int CORRECTION_OPTION = 1441792;

                rc = detector.SyncInvoke((int)Detector.Commands.CMD_SET_CORRECT_OPTIONS, CORRECTION_OPTION, 2000);
                if (rc != 0)
                {
                    _logger.Error($"NanoPixIntegration => Error setting correction options: {rc}");
                    detector.Dispose();
                    return null;
                }

                return detector;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "NanoPixIntegration => Exception trying to initialize device");
                detector?.Dispose();
                return null;
            }
        }

        /// <summary>
        /// Turns a raw 16-bit frame into an 8-bit image: zero pixels stay black, and the nonzero
        /// range is stretched to 0–255 and then inverted, so the brightest raw pixel ends up
        /// darkest. Works on the passed Mat in place and raises ImageCaptured with it.
        /// </summary>
        private Task ProcessImage(Mat image)
        {
            // https://answers.opencv.org/question/7050/selecting-color-in-2d-16-bit-grayscale-image-using-inrange/
            using var imageMask = new Mat(image.Size(), MatType.CV_8UC1, new Scalar(255));
            // ConvertTo with scale 1 saturates, so any raw value of 1 or more becomes at least 1
            // and zero stays zero. The fill value given to the constructor is overwritten here.
            image.ConvertTo(imageMask, MatType.CV_8UC1, 1, 0);
            // Threshold above 0 sets the mask to 255 for every nonzero raw pixel and to 0
            // elsewhere. For example, raw 0 gives 0, raw 3 gives 3 then 255, and raw 40000 gives
            // 255.
            Cv2.Threshold(imageMask, imageMask, 0, 255, ThresholdTypes.Binary);

            // Normalize (should be unnecessary now with flag)
            image.MinMaxLoc(out double min, out double max, out _, out _, imageMask);
            // Min and max come only from masked (nonzero) pixels, and min to max is stretched over
            // 0 to 255. When max does not exceed min, as with a flat or all-zero image, the full
            // 16-bit range is used, so pixels with value max (or zero) map to about 0 before
            // inversion.
            var scale = max > min ? max - min : ushort.MaxValue;
            _logger.Information($"NanoPixIntegration => ProcessImage Min: {min}, Max: {max}, Scale: {scale}");

            // Subtracting min saturates at zero for the unmasked zero pixels. Example: min 1000,
            // max 5000 gives 4000, which maps to 255*4000/4000 = 255.
            Cv2.Subtract(image, new Scalar(min), image); // Remove noice
            // Scaling saturates into the byte range. Example with min 1000 and max 5000: raw 2000
            // becomes 1000 after subtraction, then 1000*255/4000 = 63.75, stored as 64.
            image.ConvertTo(image, MatType.CV_8UC1, 255.0 / scale, 0);

            // Invert
            var lut = new byte[256];
            // Each value v becomes 255 - v, so 64 becomes 191 and the max pixel becomes 0. Raw
            // zero pixels, which were 0 after subtraction, invert to 255 here and are set back to
            // 0 by the mask below.
            for (var i = 0; i < 256; i++)
            {
                lut[i] = (byte)(255 - i);
            }
            Cv2.LUT(image, lut, image);

            // Apply threshold mask last (discard anyting beneath noise level)
            Cv2.BitwiseAnd(image, imageMask, image);

            // Handlers receive this Mat itself, while the mask is disposed when the method
            // returns.
            ImageCaptured?.Invoke(this,
                new ImageCapturedEventArgs(_deviceInfo, image));

            return Task.CompletedTask;
        }

        /// <summary>
        /// Polls once a second until cancelled, keeps the last seen connection and detector state,
        /// and raises status events only when one of them changes. Both states start at their
        /// defaults, so the first reading that differs from a default is reported.
        /// </summary>
        private async Task PollSensorState(DeviceInfo deviceInfo, Detector detector, CancellationToken cancellationToken)
        {
            _logger.Information("NanoPixIntegration => Polling for sensor state...");

            Enm_ConnectionState connectionState = default;
            Enm_DetectorState detectorState = default;

            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    // If an attribute read fails, its new state stays at the default, and that
                    // counts as a change whenever the previous reading differed.
                    AttrResult attrResult = new();

                    // Check connection state
                    Enm_ConnectionState newConnectionState = default;
                    Enm_DetectorState newDetectorState = default;

                    var rc = detector.GetAttr((int)Detector.Attrs.ATTR_CONNECTION_STATE, ref attrResult);
                    if (rc == 0) { newConnectionState = (Enm_ConnectionState)attrResult.nVal; }

                    rc = detector.GetAttr((int)Detector.Attrs.ATTR_DETECTOR_IN_LEVEL, ref attrResult);
                    if (rc == 0) { newDetectorState = (Enm_DetectorState)attrResult.nVal; }

                    if (newConnectionState != connectionState)
                    {
                        _logger.Information($"NanoPixIntegration => Connection State: {newConnectionState}");
                        connectionState = newConnectionState;

                        // Any state other than Enm_ConnState_OK, including a failed read, is reported
                        // as a disconnection. It is reported once per change.
                        if (newConnectionState != Enm_ConnectionState.Enm_ConnState_OK)
                        {
                            // Disconnected!
                            CaptureStatusChanged?.Invoke(this,
                                new CaptureStatusEventArgs(DriverType, deviceInfo.Name, CaptureState.Error, "The sensor was disconnected."));
                        }
                    }

                    if (newDetectorState != detectorState)
                    {
                        _logger.Information($"NanoPixIntegration => Detector State: {newDetectorState}");
                        detectorState = newDetectorState;

                        // Detector-state events are raised only while connected. The new state is
                        // still recorded while disconnected, so the same state is not reported
                        // again after reconnection.
                        if (newConnectionState == Enm_ConnectionState.Enm_ConnState_OK)
                        {
                            switch (newDetectorState)
                            {
                                case Enm_DetectorState.Enm_State_Ready:
                                    _logger.Debug($"Sensor {deviceInfo.Name} is ready for an exposure");
                                    CaptureStatusChanged?.Invoke(this,
                                        new CaptureStatusEventArgs(DriverType, deviceInfo.Name, CaptureState.Ready, "Waiting for exposure..."));
                                    break;

                                case Enm_DetectorState.Enm_State_Busy:
                                    _logger.Debug($"Sensor {deviceInfo.Name} is busy");
                                    CaptureStatusChanged?.Invoke(this,
                                        new CaptureStatusEventArgs(DriverType, deviceInfo.Name, CaptureState.Capturing, "Reading image..."));
                                    break;

                                // Sleeping is logged without an event, and any other state is
                                // ignored.
                                case Enm_DetectorState.Enm_State_Sleeping:
                                    _logger.Debug($"Sensor {deviceInfo.Name} is sleeping");
                                    break;
                            }
                        }
                    }

                    // Cancelling during this delay throws TaskCanceledException, which is caught
                    // below as a normal stop.
                    await Task.Delay(1000, cancellationToken);
                }
            }
            catch (TaskCanceledException)
            {
                _logger.Information("NanoPixIntegration => State polling was cancelled");
            }
            catch (Exception ex)
            {
                // Any other exception ends polling and is reported as an error status; IsCapturing
                // is left unchanged.
                _logger.Error(ex, "NanoPixIntegration => Exception polling for sensor state");
                CaptureStatusChanged?.Invoke(this,
                    new CaptureStatusEventArgs(DriverType, deviceInfo.Name, CaptureState.Error, "Error retrieving sensor state."));
            }

            _logger.Information("NanoPixIntegration => Stopped polling for state.");
        }

        #endregion // Private methods
    }
}
