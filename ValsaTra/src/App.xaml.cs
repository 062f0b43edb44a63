/*
 * Starts the WPF tray application as a single instance: a named mutex stops a second copy from
 * running alongside the first. A host built by PelletecWebApp then registers the views, view
 * models and update services for dependency injection. OnStartup wires the tray icon, toast
 * activation, unhandled-exception logging to Serilog and Sentry, and the offline-capture event to
 * that host's services, so these handlers depend on _webHost and _logger being set first.
 * App.IsUpdated is set by Program before App.Main runs and triggers a data migration at startup.
 * OnExit stops and disposes the host and releases the mutex.
 */
using RenveLio;
using RenveLio.Repositories;
using RenveLio.Services;
using ValsaTra.Services;
using ValsaTra.Settings;
using ValsaTra.ViewModels;
using ValsaTra.ViewModels.Pages;
using ValsaTra.ViewModels.Windows;
using ValsaTra.Views.Pages;
using ValsaTra.Views.Windows;
using Hardcodet.Wpf.TaskbarNotification;
using ValsaTra.Views;
using Sentry;
using System.Windows;
using Wpf.Ui;
using Serilog;
using Serilog.Events;
using System.Windows.Threading;
using Velopack;
using Velopack.Locators;
using Velopack.Windows;
using NuGet.Versioning;
using System.Threading;
using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Wpf.Ui.Controls;

namespace ValsaTra;

public partial class App : System.Windows.Application
{
    private const string MUTEX_NAME = "ValsaTra_MUTEX";
    /// <summary>
    /// Owned by this process from startup until OnExit, which releases and disposes it and then
    /// sets it to null.
    /// </summary>
    private Mutex? _mutex = null;

    private TaskbarIcon _notifyIcon;
    private IHost? _webHost;
    private ILogger _logger;

    /// <summary>
    /// Set by Program's Velopack after-update callback before App.Main runs; OnStartup reads it to
    /// decide whether to migrate stored image data.
    /// </summary>
    public static bool IsUpdated = false;

    /// <summary>
    /// Handles clicks on toast notifications; only an argument of action=InstallUpdate does
    /// anything, and other arguments are ignored.
    /// </summary>
    private void ToastNotificationManagerCompat_OnActivated(ToastNotificationActivatedEventArgsCompat e)
    {
        var toastArgs = ToastArguments.Parse(e.Argument);
        if (toastArgs.TryGetValue("action", out string action))
            if (action == "InstallUpdate")
            {
                var updateService = _webHost.Services.GetRequiredService<UpdateViewModel>();
                // The update is queued on the UI thread's dispatcher rather than run on the thread
                // that raised the activation; _webHost is read here, which is why OnStartup
                // assigns it before subscribing this handler.
                Dispatcher.BeginInvoke(new Func<Task>(async () => await updateService.UpdateApplication()));
            }
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        InitializeComponent();
        // Only the first command-line argument is checked; "--launch-settings" makes startup end
        // by opening the main window.
        bool launchSettings = e.Args.Length > 0 && e.Args[0] == "--launch-settings";

        // With initiallyOwned set to true, createdNew tells whether this process got the mutex at
        // once; if it is false, another instance holds it.
        _mutex = new Mutex(true, MUTEX_NAME, out bool createdNew);
        if (!createdNew)
        {
            // An AbandonedMutexException means the previous owner ended without releasing the
            // mutex; the wait still grants ownership, so startup carries on.
            try
            {
                // Waits up to 10 seconds for the other instance to release the mutex in its
                // OnExit; if it is still held, this copy shuts down and skips all setup below.
                if (!_mutex.WaitOne(TimeSpan.FromSeconds(10)))
                {
                    System.Windows.Application.Current.Shutdown();
                    return;
                }
            }
            catch (AbandonedMutexException ex)
            {
            }
        }

        // StartApp receives a callback that adds the desktop services to its service collection
        // and gives access to configuration; every service resolved below comes from the host it
        // returns.
        var host = new PelletecWebApp().StartApp((services, configuration) =>
        {
            services.AddSingleton<INavigationService, NavigationService>();
            services.AddSingleton<ISnackbarService, SnackbarService>();
            services.AddSingleton<IContentDialogService, ContentDialogService>();
            services.AddSingleton<IRestartService, RestartService>();
            services.AddSingleton<INavigationContextService, NavigationContextService>();

            services.AddSingleton<MainWindow>();

            // Update related services
            services.AddSingleton<UpdateViewModel>();
            // Forwarding IUpdateService to the UpdateViewModel registration makes both resolve to
            // the same singleton instance rather than two.
            services.AddSingleton<IUpdateService>(p => p.GetRequiredService<UpdateViewModel>());

            services.AddSingleton<MainWindowViewModel>();
            services.AddSingleton<NotifyIconViewModel>();
            services.AddSingleton<HomeViewModel>();

            // Transient registrations give a new instance on each resolve, so these settings pages
            // and view models keep no state from one resolve to the next.
            services.AddTransient<SettingsPage>();
            services.AddTransient<SettingsViewModel>();
            services.AddTransient<GeneralSettingsViewModel>();
            services.AddTransient<TwainSettingsViewModel>();
            services.AddTransient<SchickSettingsViewModel>();
            services.AddTransient<NanoPixSettingsViewModel>();
            services.AddSingleton<OfflineCapturePage>();
            services.AddTransient<OfflineCaptureViewModel>();

            services.AddSingleton<ImagesPage>();
            services.AddSingleton<ImagesViewModel>();

            services.AddSingleton<IWindowHandleService, WindowHandleService>();

            // App version service
            services.AddSingleton<AppVersionService>();
            // AppVersionService is one singleton exposed under both interfaces, so version lookups
            // and upgrades share a single UpdateManager.
            services.AddSingleton<IAppVersionService>(s => s.GetRequiredService<AppVersionService>());
            services.AddSingleton<IAppUpgradeService>(s => s.GetRequiredService<AppVersionService>());
            services.AddHostedService<UpdateBackgroundService>();

            // Binds the "UpdateSettings" configuration section to the UpdateSettings options type.
            services.Configure<UpdateSettings>(configuration.GetSection(nameof(UpdateSettings)));
        });
        var serviceProvider = host.Services;

        // Sentry is set up only after the host exists because its release tag comes from the
        // version service.
        SetupSentry(serviceProvider.GetRequiredService<IAppVersionService>());

        // Resolving MainWindow runs its constructor, which hands its navigation, snackbar and
        // dialog controls to the singleton services; the window is not shown here.
        var window = serviceProvider.GetRequiredService<MainWindow>();
        // FindResource throws if the application resources hold no entry named NotifyIcon.
        _notifyIcon = (TaskbarIcon)System.Windows.Application.Current.FindResource("NotifyIcon");
        _webHost = host;
        // _webHost is assigned on the line above because this handler reads it.
        ToastNotificationManagerCompat.OnActivated += ToastNotificationManagerCompat_OnActivated;

        // Assign the NotifyIcon to the notification view model
        _notifyIcon.DataContext = serviceProvider.GetRequiredService<NotifyIconViewModel>();

        // _logger is set before EnsureBridgePluginsDirectory and the exception handlers, which all
        // log through it; the null-conditional calls there cover any call made before this line.
        _logger = serviceProvider.GetRequiredService<ILogger>();

        // Ensure bridge-plugins directory exists for native helpers
        EnsureBridgePluginsDirectory();

        // Both handlers are attached only after _logger exists; exceptions thrown before this
        // point do not reach them.
        System.Windows.Application.Current.DispatcherUnhandledException += Current_DispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

        // Listen for "Offline Capture" requests and show the offline capture page
        PelletecWebApp.LaunchOfflineCapture += PelletecWebApp_LaunchOfflineCapture;

        // Runs the repository's mount-type migration only on a launch that follows an update.
        if (IsUpdated)
        {
            serviceProvider.GetRequiredService<IImageRepository>().MigrateEnumMountTypes();
        }

        if (launchSettings)
        {
            // Opens the main window at startup through the same command the tray icon uses.
            serviceProvider.GetRequiredService<NotifyIconViewModel>().ShowWindowCommand.Execute(null);
        }
    }

    /// <summary>
    /// The command is queued on the UI dispatcher, whatever thread raised the event; the host is
    /// copied to a local so that a reset to null in OnExit cannot happen between the check and its
    /// use.
    /// </summary>
    private void PelletecWebApp_LaunchOfflineCapture()
    {
        Dispatcher.BeginInvoke(() =>
        {
            var host = _webHost;
            if (host == null) return;
            var notify = host.Services.GetRequiredService<NotifyIconViewModel>();
            notify.ShowOfflineCaptureCommand.Execute(null);
        });
    }

    /// <summary>
    /// Ensure the bridge-plugins directory exists so users can drop native
    /// helpers there.
    /// </summary>
    private void EnsureBridgePluginsDirectory()
    {
        // Any failure, such as missing permissions or an invalid path, is logged as a warning and
        // does not stop startup.
        try
        {
            string dir = AppConstants.BRIDGE_PLUGINS_DIRECTORY;
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
                _logger?.Information("Created bridge-plugins directory: {BridgePluginsDir}", dir);
            }
        }
        catch (Exception ex)
        {
            _logger?.Warning(ex, "Failed to create bridge-plugins directory: {BridgePluginsDir}", AppConstants.BRIDGE_PLUGINS_DIRECTORY);
        }
    }

    private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject is cast to Exception; this event cannot keep the process from
        // terminating, so the handler only records the failure.
        var exception = (Exception)e.ExceptionObject;

        _logger?.Fatal(exception, $"Unhandled exception received from {sender}");
        SentrySdk.CaptureException(exception, scope =>
        {
            scope.TransactionName = "CurrentDomain_UnhandledException";
        });
    }

    private void Current_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        _logger?.Fatal(e.Exception, $"Dispatcher unhandled exception received from {sender}");
        SentrySdk.CaptureException(e.Exception, scope =>
        {
            scope.TransactionName = "Current_DispatcherUnhandledException";
        });
        // Marking the exception handled keeps the application running after a logged UI-thread
        // exception, where WPF would otherwise shut it down.
        e.Handled = true;
    }

    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        _logger?.Information($"Session is ending: {e.ReasonSessionEnding}");
        // On logoff or system shutdown, Shutdown makes OnExit run, so the host and the mutex are
        // released.
        System.Windows.Application.Current.Shutdown();
        base.OnSessionEnding(e);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (_webHost != null)
        {
            // StopAsync is not awaited; the host is disposed in a continuation that runs whether
            // stopping succeeds or faults.
            _webHost.StopAsync().ContinueWith(task =>
            {
                _webHost?.Dispose();
                _webHost = null;
            });
        }

        // ReleaseMutex throws ApplicationException when the calling thread does not own the mutex;
        // that exception is swallowed, and the handle is disposed either way.
        if (_mutex?.SafeWaitHandle != null)
        {
            try
            {
                _mutex?.ReleaseMutex();
            }
            catch (ApplicationException) { } // If mutex was alerady released
            finally
            {
                _mutex?.Dispose();
                _mutex = null;
            }
        }
        base.OnExit(e);
    }

    /// <summary>
    /// Initialises Sentry with this build's version as the release and attaches the day's log files
    /// to reported events.
    /// </summary>
    private void SetupSentry(IAppVersionService versionService)
    {
        // Initialise Sentry error catching
        SentrySdk.Init(options =>
        {
            options.Dsn = "https://examplePublicKey@o0.ingest.sentry.io/0";
            options.AutoSessionTracking = true;
            options.Debug = true;
            // A rate of 1.0 samples every transaction; global mode keeps one scope for the whole
            // process, as suits a desktop app.
            options.TracesSampleRate = 1.0;
            options.IsGlobalModeEnabled = true;
            options.Release = versionService.Version.ToString();
            options.AttachStacktrace = true;
        });
        SentrySdk.ConfigureScope(scope =>
        {
            string logFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // The date is taken once, at setup, as an eight-digit yyyyMMdd stamp that completes
            // both log file names.
            string date = DateTime.Now.ToString("yyyyMMdd");
            scope.AddAttachment($"{logFolder}/ValsaTra/Logs/log{date}.txt");
            scope.AddAttachment($"{logFolder}/ValsaTra/Logs/twainhost-log{date}.txt");
        });
    }
}
