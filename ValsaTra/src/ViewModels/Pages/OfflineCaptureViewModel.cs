/*
 * Runs an offline image-capture workflow behind a WPF page: the user enters patient details, picks
 * a device, captures images into a session and reviews the results. OnNavigatedTo either loads a
 * session passed through the navigation context or offers to resume a recent one, and both paths
 * end in StartCapturing. That command validates the patient, loads devices and switches to the
 * capture view. Start builds a CaptureSession with the patient data and the OnImageCaptured
 * callback, and Stop disposes it. Device status events and image callbacks are marshalled onto the
 * UI dispatcher. Done resets all shared state: the session, the subscription flag, the device list
 * and the results.
 */
using RenveLio;
using RenveLio.Common;
using RenveLio.Models.Enums;
using RenveLio.Models.Events;
using RenveLio.Models.Input;
using RenveLio.Models.Output;
using RenveLio.Services;
using ValsaTra.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using Wpf.Ui;
using Wpf.Ui.Controls;
using Wpf.Ui.Extensions;

namespace ValsaTra.ViewModels.Pages
{
    public partial class OfflineCaptureViewModel : ObservableObject, INavigationAware
    {
        private readonly IContentDialogService _contentDialogService;
        private readonly INavigationContextService _navigationContextService;
        private readonly IDeviceService _deviceService;
        private readonly IImageService _imageService;
        private readonly ISnackbarService _snackbarService;
        private readonly ILogger _logger;

        /// <summary>
        /// Matched exactly and case-sensitively against DeviceInfo.Name in OnSelectedDeviceChanged;
        /// selecting one of these names turns on AutoCapture.
        /// </summary>
        private static readonly List<string> AutoCaptureDeviceNames = 
        [
            "Clio Digital X-Ray Sensor",
            "RVGTwain",
            "Jazz X-Ray TWAIN Data Source"
        ];

        /// <summary>
        /// Null whenever no capture is running; Start replaces it and Stop disposes it and sets it
        /// back to null.
        /// </summary>
        private CaptureSession _captureSession;

        public List<string> MountLayoutTypes { get; } =
        [
            "Grid",
            "Pano",
            "2 BW/PA",
            "Perio BW",
            "2 BW 2 PA",
            "2 BW 1 PA 1 OCC",
            "2 BW 3 PA 1 OCC",
            "4 BW",
            "4 PA",
            "4 BW/PA",
            "4 BW 2 PA",
            "4 BW 4 PA",
            "4 BW 3 PA 1 PA",
            "FMX 14",
            "FMX 16",
            "FMX 18",
            "FMX Perio"
        ];

        /// <summary>
        /// Images from live captures are inserted at index 0, so they appear newest first; images
        /// from a resumed session are appended in their stored order.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<ImageCaptureResult> _captureResults;

        /// <summary>
        /// Null between sessions; set from device status events, and each change re-evaluates
        /// CaptureColor.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CaptureColor))]
        private CaptureState? _currentCaptureState;

        [ObservableProperty]
        private ObservableCollection<DeviceInfo> _devices;

        /// <summary>
        /// Set to true just before the device starts and back to false by Stop; it gates Start,
        /// Stop and RefreshDevices.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(StartCommand))]
        [NotifyCanExecuteChangedFor(nameof(StopCommand))]
        [NotifyCanExecuteChangedFor(nameof(RefreshDevicesCommand))]
        [NotifyCanExecuteChangedFor(nameof(DoneCommand))]
        [NotifyPropertyChangedFor(nameof(CaptureColor))]
        private bool _isCapturing;
        /// <summary>
        /// Plain field rather than an observable property, so RefreshDevices must re-query
        /// StartCommand itself whenever this changes.
        /// </summary>
        private bool _isRefreshing;
        /// <summary>
        /// Keeps the status handler attached at most once across repeated Start calls; Done
        /// detaches it and clears the flag.
        /// </summary>
        private bool _isSubscribed;

        [ObservableProperty]
        private PatientViewModel _patientViewModel;

        /// <summary>
        /// Null disables Start; every change also recomputes AutoCapture.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(StartCommand))]
        [NotifyCanExecuteChangedFor(nameof(StopCommand))]
        private DeviceInfo _selectedDevice;

        /// <summary>
        /// True shows patient entry; StartCapturing sets it to false only after validation passes
        /// and devices are loaded, and Done sets it back.
        /// </summary>
        [ObservableProperty]
        private bool _showPatientView = true;

        [ObservableProperty]
        private bool _autoCapture;

        /// <summary>
        /// Only Ready and Capturing have a colour. Null and every other state, including Finished
        /// and Error, map to Transparent.
        /// </summary>
        public string CaptureColor => CurrentCaptureState switch
        {
            CaptureState.Ready => "#27AE60",
            CaptureState.Capturing => "#D5AC31",
            _ => "Transparent"
        };

        /// <summary>
        /// Initializes a new instance of the <see cref="OfflineCaptureViewModel"/> class.
        /// </summary>
        public OfflineCaptureViewModel(
            IDeviceService deviceService,
            IImageService imageService,
            ISnackbarService snackbarService,
            IContentDialogService contentDialogService,
            INavigationContextService navigationContextService,
            ILogger logger)
        {
            CaptureResults = [];
            Devices = [];
            _deviceService = deviceService;
            _imageService = imageService;
            _snackbarService = snackbarService;
            _contentDialogService = contentDialogService;
            _navigationContextService = navigationContextService;
            _logger = logger;

            // Assigning through the property runs OnPatientViewModelChanged, which attaches the
            // ErrorsChanged handler; setting the field directly would skip that.
            PatientViewModel = new PatientViewModel();
        }

        /// <summary>
        /// Moves the ErrorsChanged subscription from the old instance to the new one, so only the
        /// current patient model drives StartCapturing's CanExecute and instances discarded by Done
        /// stop raising it.
        /// </summary>
        partial void OnPatientViewModelChanged(PatientViewModel? oldValue, PatientViewModel newValue)
        {
            if (oldValue is not null)
            {
                oldValue.ErrorsChanged -= PatientViewModel_ErrorsChanged;
            }
            
            if (newValue is not null)
            {
                newValue.ErrorsChanged += PatientViewModel_ErrorsChanged;
            }
        }

        public async void OnNavigatedTo()
        {
            // A session passed in the navigation context takes priority, and the resume prompt is
            // skipped.
            var context = _navigationContextService.Acquire();
            if (context is CaptureSessionSearchResult captureSession)
            {
                // Clean up any existing session before starting a new one
                await Done();
                StartCapturingFromCaptureSession(captureSession);
                return;
            }

            // Only prompt for resume if we're on the patient view
            if (ShowPatientView)
            {
                await PromptForResume();
            }
        }

        public void OnNavigatedFrom()
        {
        }

        /// <summary>
        /// Offers to resume the first session found within the last hour. For example, at 11:00 a
        /// session from 10:30 is offered, while one from 9:45 produces no prompt.
        /// </summary>
        private async Task PromptForResume()
        {
            // Local time one hour ago; with DateFilterType.After only sessions newer than this are
            // returned.
            var startTime = DateTime.Now.AddHours(-1);
            var lastSession = _imageService.Search(new CaptureSessionCriteria
            {
                DateTime = startTime,
                DateFilterType = DateFilterType.After,
                IncludeUploaded = true
            }).FirstOrDefault();

            if (lastSession is null)
            {
                return;
            }

            // A second search drops the date limit and looks for the same patient and mount, then
            // keeps the first result whose layout also matches.
            var existingSession = _imageService.Search(new CaptureSessionCriteria
            {
                FirstName = lastSession.FirstName,
                LastName = lastSession.LastName,
                PatientId = lastSession.PatientId,
                MountId = lastSession.MountId,
                IncludeUploaded = true
            }).Where(session =>
                session.MountLayout == lastSession.MountLayout).FirstOrDefault();

            // If the wider search finds nothing, the recent session itself is offered.
            lastSession = existingSession ?? lastSession;

            var result = await _contentDialogService.ShowSimpleDialogAsync(
                new SimpleContentDialogCreateOptions
                {
                    Title = "Continue last session?",
                    Content = $"Would you like to continue the last capture session for\n{lastSession.FirstName} {lastSession.LastName} with a date of birth of {lastSession.DateOfBirth:d}?",
                    PrimaryButtonText = "Yes",
                    CloseButtonText = "No",
                });

            if (result == ContentDialogResult.Primary)
            {
                StartCapturingFromCaptureSession(lastSession);
            }
        }

        /// <summary>
        /// Copies the stored patient fields, loads the stored images, then runs
        /// StartCapturingCommand without awaiting it. If validation fails, the images stay listed
        /// but the patient view remains shown.
        /// </summary>
        private void StartCapturingFromCaptureSession(CaptureSessionSearchResult captureSession)
        {
            PatientViewModel.FirstName = captureSession.FirstName;
            PatientViewModel.LastName = captureSession.LastName;
            PatientViewModel.DateOfBirth = captureSession.DateOfBirth;
            PatientViewModel.MountId = captureSession.MountId;
            PatientViewModel.MountLayout = captureSession.MountLayout;
            PatientViewModel.PatientId = captureSession.PatientId;

            captureSession.Images.ForEach(i =>
            {
                CaptureResults.Add(i);
            });

            StartCapturingCommand.Execute(null);
        }

        [RelayCommand(CanExecute = nameof(CanStartCapturing))]
        private async Task StartCapturing()
        {
            // Validate fills the error set that HasErrors reads; any ErrorsChanged it raises also
            // refreshes CanStartCapturing.
            PatientViewModel.Validate();

            if (PatientViewModel.HasErrors)
            {
                return;
            }

            // The device list is filled before the view switches, so the device picker already has
            // entries when it appears.
            await SetupDeviceList();

            ShowPatientView = false;
        }

        private bool CanStartCapturing()
        {
            return !PatientViewModel.HasErrors;
        }

        [RelayCommand(CanExecute = nameof(CanStart))]
        private async Task Start()
        {
            // Needed because the auto-capture restart calls Start directly, which bypasses
            // CanStart.
            if (SelectedDevice is null)
            {
                _snackbarService.Show("No Device Selected", "Please select a device first.", ControlAppearance.Caution, null, TimeSpan.FromSeconds(2));
                return;
            }

            if (!_isSubscribed)
            {
                _deviceService.CaptureStatusChanged += DeviceService_CaptureStatusChanged;
                _isSubscribed = true;
            }

            // A new session is built on each Start. The null-forgiving reads rely on
            // StartCapturing having already validated the patient.
            _captureSession = new CaptureSession(
                _deviceService,
                _imageService,
                _logger,
                new CaptureInfo
                {
                    FirstName = PatientViewModel.FirstName!,
                    LastName = PatientViewModel.LastName!,
                    DateOfBirth = PatientViewModel.DateOfBirth!.Value,
                    MountLayout = PatientViewModel.MountLayout,
                    MountId = PatientViewModel.MountId,
                    PatientId = PatientViewModel.PatientId,
                    CaptureApp = CaptureApp.Offline
                }, OnImageCaptured);

            // Set before awaiting the start, so Start and Refresh are disabled and Stop is enabled
            // while the device is starting.
            IsCapturing = true;
            var result = await _captureSession.StartCapturingAsync(SelectedDevice.DriverType, SelectedDevice.Name);

            if (result.IsFailed)
            {
                // Each error gets its own snackbar, then Stop disposes the half-started session
                // and resets the state.
                result.Errors.ForEach(e =>
                {
                    _snackbarService.Show("Failed to start device session", e.Message, ControlAppearance.Danger, null, TimeSpan.FromSeconds(5));
                });

                await Stop();
            }
        }

        private bool CanStart()
        {
            return !IsCapturing && !_isRefreshing && SelectedDevice is not null;
        }

        [RelayCommand(CanExecute = nameof(CanStop))]
        private async Task Stop()
        {
            // With no session present, only the flags are reset, so Done can call this
            // unconditionally.
            if (_captureSession is not null)
            {
                await _captureSession.DisposeAsync();
                _captureSession = null;
            }

            IsCapturing = false;
            // Clearing the state turns CaptureColor to Transparent.
            CurrentCaptureState = null;
        }

        private bool CanStop()
        {
            return IsCapturing;
        }

        private void PatientViewModel_ErrorsChanged(object? sender, DataErrorsChangedEventArgs e)
        {
            StartCapturingCommand.NotifyCanExecuteChanged();
        }

        [RelayCommand(CanExecute = nameof(CanRefreshDevices))]
        private async Task RefreshDevices()
        {
            // Remembered so the selection can be restored by driver type and name rather than by
            // reference once the list is rebuilt.
            var currentDevice = SelectedDevice;

            _isRefreshing = true;
            // Start must stay disabled during the refresh, even with a device still selected.
            StartCommand.NotifyCanExecuteChanged();
            await _deviceService.RefreshDevicesAsync();
            await SetupDeviceList();

            if (currentDevice is not null)
            {
                // If the device is gone, the selection becomes null, which disables Start and
                // clears AutoCapture.
                SelectedDevice = Devices.FirstOrDefault(d => d.DriverType == currentDevice.DriverType && d.Name == currentDevice.Name);
            }

            _isRefreshing = false;
            StartCommand.NotifyCanExecuteChanged();

            _snackbarService.Show("Refreshed", "Devices have been refreshed.", ControlAppearance.Info, null, TimeSpan.FromSeconds(2));
        }

        private bool CanRefreshDevices()
        {
            return !_isRefreshing && !IsCapturing;
        }

        [RelayCommand]
        private async Task Done()
        {
            // Detached first, so status events arriving during teardown are not handled.
            if (_isSubscribed)
            {
                _deviceService.CaptureStatusChanged -= DeviceService_CaptureStatusChanged;
                _isSubscribed = false;
            }

            await Stop();

            // Replacing the model detaches the old instance's ErrorsChanged handler; setting
            // SelectedDevice to null also sets AutoCapture to false.
            PatientViewModel = new PatientViewModel();
            SelectedDevice = null;
            Devices.Clear();
            CaptureResults.Clear();
            ShowPatientView = true;
            CurrentCaptureState = null;
        }

        [RelayCommand]
        private async Task DeleteImage(ImageCaptureResult imageCaptureResult)
        {
            var result = await _contentDialogService.ShowSimpleDialogAsync(
                new SimpleContentDialogCreateOptions
                {
                    Title = "Are you sure?",
                    Content = "Are you sure you want to delete this image?",
                    PrimaryButtonText = "Yes",
                    CloseButtonText = "No",
                });

            // The image leaves the list only if the user confirms and the service reports success;
            // otherwise the list is unchanged.
            if (result == ContentDialogResult.Primary && _imageService.DeleteById(imageCaptureResult.Id).IsSuccess)
            {
                CaptureResults.Remove(imageCaptureResult);
            }
        }

        [RelayCommand]
        private Task WindowHidden()
        {
            return Done();
        }

        private async Task SetupDeviceList()
        {
            // Cleared before the await, so the list stays empty until the device service answers.
            Devices.Clear();
            var devices = await _deviceService.GetDevicesAsync();

            devices.Devices.ForEach(d =>
            {
                // Devices with this driver type are never listed.
                if (d.DriverType is DriverType.RadiologyWorksDementia)
                {
                    return;
                }

                Devices.Add(d);
            });
        }

        partial void OnSelectedDeviceChanged(DeviceInfo? value)
        {
            // A name in AutoCaptureDeviceNames gives true; any other name, or null, gives false,
            // which overwrites any value the user set.
            AutoCapture = value is not null && AutoCaptureDeviceNames.Contains(value.Name);
        }

        private void OnImageCaptured(ImageCaptureResult captureResult)
        {
            // Marshalled onto the UI dispatcher because CaptureResults is bound to the view.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
            {
                CaptureResults.Insert(0, captureResult);

                if (AutoCapture)
                {
                    // Queued as a separate dispatcher item, so the insert finishes first. The item
                    // then disposes the session, waits 250 ms and starts a fresh session on the
                    // same SelectedDevice.
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(async () =>
                    {
                        await Stop();
                        await Task.Delay(250);
                        await Start();
                    });
                }
            });
        }

        private void DeviceService_CaptureStatusChanged(CaptureStatusEventArgs statusEventArgs)
        {
            // All state handling runs on the UI thread because it touches bound properties and
            // command state. A Finished event, or an Error event that has a message, ends the
            // session through Stop and never sets CurrentCaptureState. An Error event with no
            // message falls through and is stored as the current state.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(async () =>
            {
                if (statusEventArgs.State == CaptureState.Finished)
                {
                    await Stop();
                    return;
                }

                if (statusEventArgs.State == CaptureState.Error && !string.IsNullOrEmpty(statusEventArgs.Message))
                {
                    _snackbarService.Show("Capture Error", statusEventArgs.Message, ControlAppearance.Danger, null, TimeSpan.FromSeconds(5));
                    await Stop();
                    return;
                }

                // States such as Ready and Capturing are stored here and give CaptureColor its
                // colour.
                CurrentCaptureState = statusEventArgs.State;
            });
        }
    }
}
