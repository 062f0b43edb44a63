/*
 * Reports the running version and machine details, lists releases from the update feed and
 * installs a chosen one through a single Velopack UpdateManager. The feed address comes from the
 * configuration key Update:Url, with a built-in default. It is read once for the manager in the
 * constructor and again on each GetAllAssets call. InstallVersion shows UpdateWindow with this
 * service as its DataContext, downloads the asset, then applies it and restarts; on failure it
 * closes the window, logs the error and shows a toast.
 */
using System.Windows;
using System.Windows.Forms;
using ValsaTra.Services;
using ValsaTra.Views.Windows;
using RenveLio;
using RenveLio.Models.Output;
using RenveLio.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Win32;
using Microsoft.Toolkit.Uwp.Notifications;
using NuGet.Versioning;
using Serilog;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Velopack;
using Velopack.Sources;

namespace RenveLio.Services
{
    /// <summary>
    /// Service that keep track the current version of this application
    /// as well as update the application checking for update
    /// </summary>
    public class AppVersionService : IAppVersionService, IAppUpgradeService
    {
        private readonly ILogger _logger;
        private readonly IConfiguration _configuration;
        private readonly SemanticVersion _semanticVersion;
        private UpdateManager? _updateManager;

        public AppVersionService(ILogger logger, IConfiguration configuration)
        {
            _logger = logger;
            _configuration = configuration;
            _updateManager = new UpdateManager(GetUpdateUrl());
            // CurrentVersion is null when the app is not running from a Velopack install; 4.0.0 is
            // reported in that case.
            _semanticVersion = _updateManager.CurrentVersion != null ? _updateManager.CurrentVersion : new SemanticVersion(4, 0, 0);
        }

        /// <summary>
        /// Return the semantic version of this application.
        /// </summary>
        public SemanticVersion Version => _semanticVersion;

        /// <summary>
        /// Describes this machine and this app's version.
        /// </summary>
        public MachineInfo GetMachineInfo()
        {
            return new MachineInfo
            {
                MachineName = Environment.MachineName,
                UniqueIdentifier = GetMachineId(),
                OperatingSystem = RuntimeInformation.OSDescription,
                OperatingSystemVersion = Environment.OSVersion.VersionString,
                DotNetVersion = RuntimeInformation.FrameworkDescription,
                AisVersion = Version.ToString()
            };
        }

        /// <summary>
        /// Windows' MachineGuid (set at install, the same on every run); where it can't be read, a
        /// hash of the machine's name, which is stable too.
        /// </summary>
        private string GetMachineId()
        {
            try
            {
                // The 64-bit registry view is opened explicitly so that a 32-bit process reads the
                // real MachineGuid and not a redirected key.
                using var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var key = localMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                if (key?.GetValue("MachineGuid") is string machineGuid && !string.IsNullOrWhiteSpace(machineGuid))
                {
                    return machineGuid;
                }
            }
            catch (Exception e)
            {
                _logger.Warning(e, "Could not read the machine GUID; using a hash of the machine name");
            }

            // Fallback: the SHA-256 of the UTF-8 machine name as 64 uppercase hex characters,
            // which stays the same while the name is unchanged.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName)));
        }

        public async Task<IEnumerable<VelopackAsset>> GetAllAssets(string channel = "win")
        {
            try
            {
                SimpleWebSource source = new(GetUpdateUrl());
                // Velopack's own logging goes to NullLogger; any failure is logged here and an
                // empty list is returned, so callers never see an exception.
                return (await source.GetReleaseFeed(Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance, channel: channel)).Assets;
            }
            catch (Exception e)
            {
                _logger.Error(e, $"Exception retrieving asset feed for {channel} channel");
            }

            return [];
        }

        public async Task InstallVersion(VelopackAsset asset)
        {
            if (asset == null) return;
            // Creating UpdateWindow needs the UI thread, so calls from any other thread re-enter
            // this method through the application dispatcher.
            if (System.Windows.Threading.Dispatcher.CurrentDispatcher != System.Windows.Application.Current.Dispatcher)
            {
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() => InstallVersion(asset)).Task;
                return;
            }

            UpdateWindow? updateWindow = null;
            try
            {
                updateWindow = new UpdateWindow
                {
                    DataContext = this,
                };
                updateWindow.Show();
                updateWindow.Activate();

                // The second argument marks a downgrade: installing 4.1.0 over 4.2.0 gives true.
                // With no current version, 0.0.0 is used, so no asset counts as a downgrade.
                UpdateInfo updateInfo = new(asset, asset.Version < (_updateManager.CurrentVersion ?? new SemanticVersion(0, 0, 0)), null, null);
                await _updateManager.DownloadUpdatesAsync(
                    updateInfo,
                    progress =>
                    {

                    },
                    false);
                // The window stays open on success because this call exits the process to apply
                // the update and restart.
                _updateManager.ApplyUpdatesAndRestart(updateInfo);
            }
            catch (Exception ex)
            {
                updateWindow?.Close();
                _logger.Error(ex, $"An error occurred while trying to install version {asset.Version}.");
                new ToastContentBuilder().AddToastActivationInfo(null, ToastActivationType.Foreground)
                                 .AddText("An error occurred", hintStyle: AdaptiveTextStyle.Header)
                                 .AddText("An error occurred while updating the application.\nPlease try again later.", hintStyle: AdaptiveTextStyle.Body)
                                 .Show(toast =>
                                 {
                                     // Expiring at once keeps the error toast from staying in the
                                     // notification centre after it has been shown.
                                     toast.ExpirationTime = DateTime.Now;
                                 });
            }
        }

        public string GetUpdateUrl()
        {
            // Reads Update:Url; if the key is missing it falls back to the built-in default, and
            // an empty value is returned as it is.
            return _configuration.GetSection("Update").GetSection("Url").Value ?? "https://imaging-service-assets.example";
        }
    }
}
