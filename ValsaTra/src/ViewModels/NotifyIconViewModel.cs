/*
 * Backs the tray icon menu. Its commands bring up the main window on the settings or
 * offline-capture page, refresh devices and show a toast, check for updates, and open the log
 * folder. It can also switch the shared logging level between Debug and Information and toggle a
 * downgrade flag. The commands built in the constructor capture the injected services, and
 * MainWindow is resolved from the container each time one of them runs.
 */
using ValsaTra.Services;
using ValsaTra.Views.Windows;
using RenveLio;
using RenveLio.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Toolkit.Uwp.Notifications;
using Serilog.Core;
using Serilog.Events;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Wpf.Ui;

namespace ValsaTra.ViewModels;


public partial class NotifyIconViewModel : ObservableObject
{
    private readonly LoggingLevelSwitch _logLevelSwitch;
    private readonly UpdateViewModel _updateViewModel;


    public NotifyIconViewModel(
        IDeviceService deviceService, 
        LoggingLevelSwitch logLevelSwitch, 
        INavigationService navigationService, 
        IServiceProvider serviceProvider,
        UpdateViewModel updateViewModel)
    {
        _logLevelSwitch = logLevelSwitch;
        _updateViewModel = updateViewModel;
        // Debug counts as on when the minimum level is Debug or the lower Verbose level.
        DebugEnabled = _logLevelSwitch.MinimumLevel <= LogEventLevel.Debug;
        ShowWindowCommand = new RelayCommand(() =>
        {
            // The window is shown before navigating, so the page change happens on a visible
            // window.
            serviceProvider.GetRequiredService<MainWindow>().ShowWindow();
            navigationService.Navigate(typeof(Views.Pages.SettingsPage));

        });

        ShowOfflineCaptureCommand = new RelayCommand(() =>
        {
            serviceProvider.GetRequiredService<MainWindow>().ShowWindow();
            navigationService.Navigate(typeof(Views.Pages.OfflineCapturePage));
        });

        RefreshDevicesCommand = new AsyncRelayCommand(async () =>
        {
            await deviceService.RefreshDevicesAsync();

            new ToastContentBuilder()
                .AddToastActivationInfo(null, ToastActivationType.Foreground)
                .AddText("Available devices have been refreshed.")
                .Show(toast =>
                {
                    // The toast expires at the moment it is created, so this passing notice is not
                    // kept among stored notifications.
                    toast.ExpirationTime = DateTime.Now;
                });
        });

        ExitApplicationCommand = new RelayCommand(() => Application.Current.Shutdown());

    }



    public ICommand ShowWindowCommand { get; }

    public ICommand ShowOfflineCaptureCommand { get; }

    public ICommand RefreshDevicesCommand { get; }

    public ICommand ExitApplicationCommand { get; }




    [ObservableProperty]
    private bool _debugEnabled;

    [ObservableProperty]
    private bool _isDowngradeEnabled;

    [RelayCommand]
    private Task CheckForUpdates()
    {
        // All three flags are passed because the user asked for the check, so errors, an
        // up-to-date result and an available update are all reported.
        return _updateViewModel.CheckForUpdate(UpdateViewModel.UpdateNotificationFlags.Error | UpdateViewModel.UpdateNotificationFlags.UpToDate | UpdateViewModel.UpdateNotificationFlags.UpdateAvailable, false);
    }

    [RelayCommand]
    private void EnableDebug() 
    {
        // The switch is shared, so this lowers the level for every logger bound to it, not just
        // this menu.
        _logLevelSwitch.MinimumLevel = LogEventLevel.Debug;
        DebugEnabled = true;
    }

    [RelayCommand]
    private void DisableDebug()
    {
        // Disabling always goes back to Information, not to whatever level was set before.
        _logLevelSwitch.MinimumLevel = LogEventLevel.Information;
        DebugEnabled = false;
    }

    [RelayCommand]
    private void EnableDowngrade() 
    {
        // Only sets the flag, which other bindings read.
        IsDowngradeEnabled = true;
    }

    [RelayCommand]
    private void DisableDowngrade() 
    {
        IsDowngradeEnabled = false;
    }


    [RelayCommand]
    private void OpenLogFolder() 
    {
        // Logs sit in a Logs subfolder of the application data folder, which opens in Explorer.
        Process.Start("explorer.exe", Path.Combine(AppConstants.APP_DATA_FOLDER, "Logs"));
    }


}
