/*
 * Backs the general settings page by loading and saving the image retention setting and offering a
 * downgrade to an older release. On construction it reads the stored settings and starts fetching
 * release assets without waiting for them. When that fetch finishes, AvailableVersions is filled
 * with full packages older than the running version. Selecting one enables the downgrade command.
 * The command shows an update window bound to this view model, reports download progress through
 * UpdateProgress, then applies the package and restarts. Save outcomes are shown in snackbars, and
 * downgrade failures raise a toast.
 */
using System.Collections.Generic;
using Serilog;
using System.Linq;
using System.Windows.Threading;
using ValsaTra.Services;
using ValsaTra.Views.Windows;
using RenveLio.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ValsaTra.ViewModels.Pages;
using FluentResults;
using Microsoft.Toolkit.Uwp.Notifications;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace ValsaTra.ViewModels;

public partial class GeneralSettingsViewModel : ObservableObject
{
    private readonly ILogger _logger;
    private readonly ISettingsService _settingsService;
    private readonly ISnackbarService _snackbarService;
    private readonly IAppVersionService _appVersionService;
    private readonly IAppUpgradeService _appUpgradeService;
    private readonly NotifyIconViewModel _notificationIconViewModel;
    
    public string AppVersion { get; private set; }
    
    [ObservableProperty]
    public int? _imageRetentionDays;

    public NotifyIconViewModel NotificationIcon => _notificationIconViewModel;

    public GeneralSettingsViewModel(ILogger logger, ISettingsService settingsService, ISnackbarService snackbarService,
        IAppVersionService appVersionService, IAppUpgradeService appUpgradeService,
        NotifyIconViewModel notifyIconViewModel)
    {
        _logger = logger;
        _settingsService = settingsService;
        _snackbarService = snackbarService;
        _appVersionService = appVersionService;
        _appUpgradeService = appUpgradeService;
        _notificationIconViewModel = notifyIconViewModel;
        
        AppVersion = appVersionService.Version.ToString();

        var settings = _settingsService.GetGeneralSettings();

        ImageRetentionDays = settings.ImageRetentionDays;

        // The returned task is not awaited, so the constructor returns before releases arrive and
        // AvailableVersions stays null until the fetch completes.
        GetDowngradeVersions();
    }
    
    private async Task GetDowngradeVersions()
    {
        var allReleases = await _appUpgradeService.GetAllAssets("win");

        // When no assets come back, AvailableVersions is left as it was, which is null on first
        // load.
        if (allReleases.Any())
        {
            // Only full packages strictly older than the running version are kept. For example,
            // when 2.1.0 is running, full 2.0.0 and 1.9.3 stay, while 2.1.0 and any delta packages
            // are dropped.
            AvailableVersions = allReleases
                .Where(a => a.Type == Velopack.VelopackAssetType.Full && a.Version < _appVersionService.Version)
                .ToList();
        }
    }

    [ObservableProperty] private List<Velopack.VelopackAsset>? _availableVersions;
    /// <summary>
    /// Changing the selection re-evaluates CanDowngrade, so the command is enabled only while a
    /// version is selected.
    /// </summary>
    [NotifyCanExecuteChangedFor(nameof(DowngradeCommand))] 
    [ObservableProperty] private Velopack.VelopackAsset? _selectedVersion;
    [ObservableProperty] private int _updateProgress = 0;

    public bool CanDowngrade => SelectedVersion != null;

    [RelayCommand(CanExecute = nameof(CanDowngrade))]
    private async Task Downgrade()
    {
        // This repeats the CanExecute check because the method can also be reached by the
        // dispatcher re-entry below.
        if (SelectedVersion == null)
        {
            return;
        }

        // The method creates and shows a window, so when called off the application dispatcher it
        // re-enters itself on that dispatcher and returns.
        if (System.Windows.Threading.Dispatcher.CurrentDispatcher != System.Windows.Application.Current.Dispatcher)
        {
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                await Downgrade();
            });
            
            return;
        }
        
        UpdateWindow? updateWindow = null;

        
        var manager = new Velopack.UpdateManager(_appUpgradeService.GetUpdateUrl());
        
        _logger.Information($"Downgrading to version {SelectedVersion.Version}");
        
        try
        {
            // The window's DataContext is this view model, which lets it bind to UpdateProgress.
            updateWindow = new UpdateWindow { DataContext = this };
            updateWindow.Show();
            updateWindow.Activate();
            
            // get update info
            var updateInfo = new Velopack.UpdateInfo(SelectedVersion,
                SelectedVersion.Version < (manager.CurrentVersion ?? new NuGet.Versioning.SemanticVersion(0, 0, 0)));
            
            // The update info marks the target as a downgrade when it is older than the installed
            // version, and an unknown installed version counts as 0.0.0. Each progress report is
            // written to UpdateProgress, which raises change notification for the window.
            await manager.DownloadUpdatesAsync(updateInfo, progress => UpdateProgress = progress);
            
            // install new version and restart app
            manager.ApplyUpdatesAndRestart(updateInfo);
        }
        catch (Exception ex)
        {
            // On any failure the progress window is closed before logging and notifying, so it is
            // not left open.
            updateWindow?.Close();
            _logger.Error(ex, $"An error occurred while trying to install version {SelectedVersion.Version}.");
            
            // Setting the expiration time to now keeps the toast from lingering in the
            // notification history after it is shown.
            new ToastContentBuilder()
                .AddToastActivationInfo(null, ToastActivationType.Foreground)
                .AddText("An error occurred", AdaptiveTextStyle.Header)
                .AddText("An error occurred while updating the application.\nPlease try again later.",
                    AdaptiveTextStyle.Body)
                .Show(t => t.ExpirationTime = DateTime.Now);
        }
    }

    [RelayCommand]
    private async Task Save()
    {
        // The stored settings are reloaded and only the retention value is overwritten, so other
        // general settings are saved as they were stored.
        var settings = _settingsService.GetGeneralSettings();
        
        // A null retention value, such as an empty field, leaves the stored value unchanged.
        if (ImageRetentionDays != null)
        {
            settings.ImageRetentionDays = ImageRetentionDays.Value;
        }
        
        var saveResult = await _settingsService.Save(settings);

        if (saveResult.IsFailed)
        {
            // Each error gets its own danger snackbar.
            saveResult.Errors.ForEach(e => _snackbarService.Show("Error", e.Message,
                ControlAppearance.Danger, null, _snackbarService.DefaultTimeOut));
        }
        else
        {
            _snackbarService.Show("Success", "Settings saved successfully.",
                ControlAppearance.Success, null, _snackbarService.DefaultTimeOut);
        }
    }
}
