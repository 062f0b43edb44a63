/*
 * Code-behind for the main window, which stays alive for the app's whole run: closing it only
 * hides it, and ShowWindow brings it back.
 */
using RenveLio;
using ValsaTra.ViewModels.Windows;
using System.ComponentModel;
using ContentDialogResult = Wpf.Ui.Controls.ContentDialogResult;
using Wpf.Ui;
using Wpf.Ui.Controls;
using RenveLio.Common;

namespace ValsaTra.Views.Windows;

public partial class MainWindow
{
    public MainWindowViewModel ViewModel { get; }

    public MainWindow(
        MainWindowViewModel viewModel,
        INavigationService navigationService,
        IServiceProvider serviceProvider,
        ISnackbarService snackbarService,
        IContentDialogService contentDialogService)
    {
        // The theme is applied before InitializeComponent builds the window's controls.
        Wpf.Ui.Appearance.ApplicationThemeManager.Apply(Wpf.Ui.Appearance.ApplicationTheme.Dark, Wpf.Ui.Controls.WindowBackdropType.Mica);

        ViewModel = viewModel;
        // The window is its own DataContext, so XAML bindings reach the view model through the
        // ViewModel property.
        DataContext = this;

        InitializeComponent();

        // This must follow InitializeComponent because the named controls exist only after it; the
        // singleton services then drive this window's navigation, snackbars and dialogs.
        navigationService.SetNavigationControl(NavigationView);
        snackbarService.SetSnackbarPresenter(SnackbarPresenter);
        contentDialogService.SetContentPresenter(RootContentDialog);
        NavigationView.SetServiceProvider(serviceProvider);
    }

    public void ShowWindow()
    {
        ShowInTaskbar = true;
        Show();
        // Show alone does not restore a minimized window, so its state is set back to Normal
        // before activating it.
        if (WindowState == System.Windows.WindowState.Minimized)
            WindowState = System.Windows.WindowState.Normal;
        Activate();
        Focus();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        Hide();
        ShowInTaskbar = false;
        // Cancelling the close and hiding the window keeps the singleton reusable while the app
        // goes on running in the tray.
        e.Cancel = true;
    }
}
