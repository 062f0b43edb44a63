/*
 * Lets Velopack handle its install, update and uninstall hooks before WPF starts, then gives
 * installed copies a startup shortcut and hands control to App.
 */
using RenveLio;
using System.Runtime;
using System.Windows;
using Microsoft.Toolkit.Uwp.Notifications;
using Velopack;
using Velopack.Locators;
using Velopack.Windows;


namespace ValsaTra
{
    public class Program
    {
        [STAThread]
        public static void Main()
        {
            // Run must come first so that Velopack can run these callbacks when it launches the
            // exe for a hook; the after-update callback flags App.IsUpdated for OnStartup.
            VelopackApp.Build()
                .WithBeforeUninstallFastCallback(v =>
                {
                    new Shortcuts().RemoveShortcutForThisExe(ShortcutLocation.Startup);
                    ToastNotificationManagerCompat.Uninstall();
                })
                .WithAfterUpdateFastCallback(v =>
                {
                    App.IsUpdated = true;
                })
                .Run();

            // Create a shortcut in the startup folder
            if (VelopackLocator.GetDefault(null).ThisExeRelativePath != null)
            {
                // Only when the locator finds this exe inside an install does it get a
                // Startup-folder shortcut, and the shortcut is re-created on each launch.
                new Shortcuts().CreateShortcutForThisExe(ShortcutLocation.Startup);
            }

            App.Main();
        }
    }
}
