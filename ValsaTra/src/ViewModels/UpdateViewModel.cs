/*
 * Checks a Velopack feed for a newer release and grades it by comparing major and minor numbers
 * with the running version. It then raises Windows toasts, limited by the last notification date
 * and version kept in UpdateSettings. CheckForUpdate stores the feed result in _updateInfo, which
 * UpdateApplication downloads and applies while an UpdateWindow bound to this object shows
 * UpdateProgress. After a toast is shown, the date and version are written back into the JSON
 * configuration file holding the UpdateSettings section, so the limits persist across runs.
 */
using System.Windows;
using System.Windows.Threading;
using ValsaTra.Settings;
using ValsaTra.Views.Windows;
using RenveLio.Models.Enums;
using RenveLio.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Microsoft.Toolkit.Uwp.Notifications;
using NuGet.Versioning;
using Serilog;
using Velopack;

namespace ValsaTra.ViewModels;
public partial class UpdateViewModel : ObservableObject, IUpdateService
{
    private readonly IConfiguration _configuration;
    private readonly ILogger _logger;

    /// <summary>
    /// Mutable settings instance from IOptions; CheckForUpdate changes it in memory and
    /// UpdateSettings serializes it to disk.
    /// </summary>
    private readonly UpdateSettings _updateSettings;

    private readonly string _updateUrl;
    private readonly UpdateManager _updateManager;
    /// <summary>
    /// Result of the latest check; UpdateApplication downloads and applies exactly this object.
    /// </summary>
    private UpdateInfo? _updateInfo;

    /// <summary>
    /// Download percentage reported by Velopack; the generated UpdateProgress property raises
    /// change notifications for the UpdateWindow bindings.
    /// </summary>
    [ObservableProperty]
    private int _updateProgress;

    /// <summary>
    /// Grade of the most recent completed check; a failed check leaves the earlier value in place.
    /// </summary>
    public UpdateType UpdateType { get; private set; } = UpdateType.Unknown;

    public UpdateViewModel(
        IConfiguration configuration,
        ILogger logger,
        IOptions<UpdateSettings> updateSettings)
    {
        _configuration = configuration;
        _logger = logger;

        _updateSettings = updateSettings.Value;

        var updateSection = configuration.GetSection("Update");
        _updateUrl = updateSection.GetSection("Url").Value ?? "https://updates.example";

        // Every check, download and apply goes through this one manager, bound to the feed URL
        // read once here.
        _updateManager = new UpdateManager(_updateUrl);
    }

    public async Task CheckForUpdate(UpdateNotificationFlags displayFlags, bool useNotificationLimits)
    {
        try
        {
            var currentVersion = _updateManager.CurrentVersion;
            // Without a current version the method returns before checking, so _updateInfo and
            // UpdateType keep their earlier values.
            if (currentVersion is null)
                return;

            _updateInfo = await _updateManager.CheckForUpdatesAsync();

            var updateType = UpdateType.None;
            var foundVersion = currentVersion;

            // A feed without deltas for the running version still offers its full release.
            var foundUpdates = _updateInfo?.DeltasToTarget.DefaultIfEmpty(_updateInfo.TargetFullRelease).ToArray();
            // When the check yields no update info, foundUpdates is null, so the type stays None
            // and foundVersion stays the running version.
            if (foundUpdates != null && foundUpdates.Length > 0)
            {
                _logger.Information("Found {updateCount} updates.", foundUpdates.Length);
                foreach (var update in foundUpdates)
                {
                    _logger.Information("Found update {version}", update.Version);
                }

                // The last delta, or the full release, is taken as the target version, and only it
                // is compared against the running version.
                var lastUpdate = foundUpdates.Last();
                // Major is compared first, so 2.0.0 over 1.9.5 is Mandatory even though its minor is
                // lower; the minor check only runs when the major is not greater.
                if (lastUpdate.Version.Major > currentVersion.Major)
                {
                    updateType = UpdateType.Mandatory;
                }
                else if (lastUpdate.Version.Minor > currentVersion.Minor)
                {
                    // With the same major, 1.5.0 over 1.4.9 is Recommended, while 1.4.3 over 1.4.0
                    // is Optional, as is any target whose major and minor are not greater.
                    updateType = UpdateType.Recommended;
                }
                else
                {
                    updateType = UpdateType.Optional;
                }

                foundVersion = lastUpdate.Version;
            }

            UpdateType = updateType;

            // Notifications
            if (HandleNotifications(foundVersion, updateType, displayFlags, useNotificationLimits))
            {
                // Reached only when a toast was shown; this date and version are what
                // HandleNotifications compares against on the next check.
                _updateSettings.LastNotificationDate = DateTime.Now;
                // Patch is stored in System.Version's Build field, which is why
                // HandleNotifications compares Patch with Build.
                _updateSettings.LastNotificationVersion = new System.Version(foundVersion.Major, foundVersion.Minor, foundVersion.Patch);
                UpdateSettings();
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "An error occurred while checking for updates.");
            // Update info from an earlier check is not kept past a failed one.
            _updateInfo = null;

            // UpdateApplication passes None, so a failed check there shows no error toast and
            // instead ends in the No Updates Available toast, because _updateInfo was cleared.
            if (displayFlags.HasFlag(UpdateNotificationFlags.Error))
            {
                new ToastContentBuilder()
                    .AddToastActivationInfo(null, ToastActivationType.Foreground)
                    .AddText("An error occurred", AdaptiveTextStyle.Header)
                    .AddText("An error occurred while checking for updates.\nPlease try again later.", AdaptiveTextStyle.Body)
                    .Show(t =>
                    {
                        t.ExpirationTime = DateTime.Now;
                    });
            }
        }
    }

    public async Task UpdateApplication()
    {
        // Check that it's the UI thread
        if (Dispatcher.CurrentDispatcher != Application.Current.Dispatcher)
        {
            // Reruns the whole method on the application dispatcher because it creates and shows a
            // WPF window; the outer task completes when that run does.
            await Application.Current.Dispatcher.InvokeAsync(() => UpdateApplication()).Task.Unwrap();
            return;
        }

        UpdateWindow? updateWindow = null;

        try
        {
            // No flags are passed, so HandleNotifications shows nothing and returns false, and the
            // stored notification date and version are not rewritten.
            await CheckForUpdate(UpdateNotificationFlags.None, false);

            // Null here means the check returned no update info or failed and cleared the field.
            if (_updateInfo is null)
            {
                new ToastContentBuilder()
                    .AddToastActivationInfo(null, ToastActivationType.Foreground)
                    .AddText("No Updates Available", AdaptiveTextStyle.Header)
                    .AddText("There were no updates available to install.", AdaptiveTextStyle.Body)
                    .Show(t =>
                    {
                        t.ExpirationTime = DateTime.Now;
                    });
                return;
            }

            updateWindow = new UpdateWindow
            {
                DataContext = this
            };
            updateWindow.Show();
            updateWindow.Activate();

            // Each reported progress value is written to UpdateProgress, which the window just
            // shown is bound to.
            await _updateManager.DownloadUpdatesAsync(_updateInfo, progress => { UpdateProgress = progress; });

            _updateManager.ApplyUpdatesAndRestart(_updateInfo);
        }
        catch (Exception ex)
        {
            // The window exists only if the failure came after it was created, hence the
            // null-conditional close.
            updateWindow?.Close();

            _logger.Error(ex, "An error occurred while updating the application.");

            new ToastContentBuilder()
                .AddToastActivationInfo(null, ToastActivationType.Foreground)
                .AddText("An error occurred", AdaptiveTextStyle.Header)
                .AddText("An error occurred while updating the application.\nPlease try again later.", AdaptiveTextStyle.Body)
                .Show(t =>
                {
                    t.ExpirationTime = DateTime.Now;
                });
        }
    }

    /// <summary>
    /// Returns true exactly when a toast was shown, which tells CheckForUpdate to record the
    /// notification.
    /// </summary>
    private bool HandleNotifications(SemanticVersion newVersion, UpdateType updateType, UpdateNotificationFlags displayFlags, bool useNotificationLimits)
    {
        if (updateType is UpdateType.None)
        {
            if (!displayFlags.HasFlag(UpdateNotificationFlags.UpToDate))
                return false;

            new ToastContentBuilder()
                .AddToastActivationInfo(null, ToastActivationType.Foreground)
                .AddText("No Update Available", AdaptiveTextStyle.Header)
                .AddText("You are running the latest version.", AdaptiveTextStyle.Body)
                .Show(t =>
                {
                    t.ExpirationTime = DateTime.Now;
                });

            // An up-to-date toast also counts as a notification: it records the running version
            // and date, which can hold back a later Optional toast for 30 days.
            return true;
        }

        if (!displayFlags.HasFlag(UpdateNotificationFlags.UpdateAvailable))
            return false;

        // Limits are measured in whole calendar days against LastNotificationDate, with a
        // different window for each grade.
        if (useNotificationLimits)
        {
            // Compares the found version with the last notified one; a different version bypasses
            // the daily and weekly limits below.
            var isSameVersion = _updateSettings.LastNotificationVersion is not null &&
                                newVersion.Major == _updateSettings.LastNotificationVersion.Major &&
                                newVersion.Minor == _updateSettings.LastNotificationVersion.Minor &&
                                newVersion.Patch == _updateSettings.LastNotificationVersion.Build;

            switch (updateType)
            {
                case UpdateType.Mandatory:
                    // Only show a major update notification once a day
                    if (isSameVersion && _updateSettings.LastNotificationDate.HasValue &&
                        _updateSettings.LastNotificationDate.Value.Date == DateTime.Now.Date)
                        return false;
                    break;
                case UpdateType.Recommended:
                    // Only show a minor update notification once a week
                    if (isSameVersion && _updateSettings.LastNotificationDate.HasValue &&
                        _updateSettings.LastNotificationDate.Value.Date >= DateTime.Now.Date.AddDays(-7))
                        return false;
                    break;
                // Unlike the two cases above, this limit ignores the version, so any notification
                // recorded within 30 days, for example 10 days ago, suppresses the toast.
                case UpdateType.Optional:
                    // Only show a patch update notification once a month
                    if (_updateSettings.LastNotificationDate.HasValue &&
                        _updateSettings.LastNotificationDate.Value.Date >= DateTime.Now.Date.AddDays(-30))
                        return false;
                    break;
            }
        }

        // Optional updates are described to the user as recommended in the toast text.
        if (updateType == UpdateType.Optional)
        {
            updateType = UpdateType.Recommended;
        }

        // For a Mandatory grade the body reads "A new mandatory update is available."; the Install
        // Now button sends action=InstallUpdate as its activation argument.
        new ToastContentBuilder()
            .AddToastActivationInfo(null, ToastActivationType.Foreground)
            .AddText("Update Available", AdaptiveTextStyle.Header)
            .AddText("A new " + updateType.ToString().ToLower() + " update is available.", AdaptiveTextStyle.Body)
            .AddButton(new ToastButton()
                .SetContent("Install Now")
                .AddArgument("action", "InstallUpdate"))
            .Show(t =>
            {
                t.ExpirationTime = DateTime.Now.AddDays(1);
            });

        return true;
    }

    /// <summary>
    /// Finds the configuration provider that currently holds
    /// UpdateSettings:LastNotificationVersion; GetRequiredSection throws if that section is absent.
    /// </summary>
    public void UpdateSettings()
    {
        // Write the settings to the config JSON file
        var updateVersionSection = _configuration.GetRequiredSection("UpdateSettings:LastNotificationVersion");
        var configurationProvider = (_configuration as IConfigurationRoot)?.Providers
            .FirstOrDefault(p => p.TryGet(updateVersionSection.Path, out var _));

        var configFilePath = (configurationProvider as Microsoft.Extensions.Configuration.Json.JsonConfigurationProvider)?.Source.Path;
        // Only a JSON file provider yields a path; with any other provider the path is null, and
        // nothing is written for a null path or a missing file.
        if (!File.Exists(configFilePath))
            return;

        var json = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(configFilePath))!;
        var root = (System.Text.Json.Nodes.JsonObject)json.Root;
        var node = System.Text.Json.JsonSerializer.SerializeToNode(_updateSettings);

        // Replacing the whole UpdateSettings object keeps every other top-level key in the file
        // but drops any UpdateSettings key that the serialized settings lack.
        root.Remove("UpdateSettings");
        root.Add("UpdateSettings", node);

        File.WriteAllText(configFilePath, json.ToString());
    }

    /// <summary>
    /// Bit values let callers combine cases, for example Error | UpdateAvailable is 5; None
    /// suppresses every toast raised by CheckForUpdate.
    /// </summary>
    [Flags]
    public enum UpdateNotificationFlags : short
    {
        None = 0,
        Error = 1 << 0,
        UpToDate = 1 << 1,
        UpdateAvailable = 1 << 2
    }
}
