/*
 * Asks with a Yes/No message box whether to restart. On Yes, it starts a new instance of the
 * current executable and shuts this one down; on No, nothing changes.
 */
using System.Diagnostics;
using System.Windows;

namespace ValsaTra.Services;

public class RestartService : IRestartService
{
    public void PromptForRestart()
    {
        var result = MessageBox.Show("The application needs to restart to apply the changes.\nWould you like to restart it now?",
            "Restart Required", MessageBoxButton.YesNo, MessageBoxImage.Information);
        
        if (result == MessageBoxResult.Yes)
        {
            // The new process is started before Shutdown, while this one is still running, and
            // receives the --launch-settings argument.
            Process.Start(Process.GetCurrentProcess().MainModule!.FileName, "--launch-settings");
            Application.Current.Shutdown();
        }
    }
}
