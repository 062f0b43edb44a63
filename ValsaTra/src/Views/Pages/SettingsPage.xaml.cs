/*
 * Hosts the settings page with the injected SettingsViewModel and exposes it through ViewModel,
 * with the page itself as DataContext for XAML bindings.
 */
using ValsaTra.ViewModels.Pages;
using Wpf.Ui.Controls;

namespace ValsaTra.Views.Pages;

/// <summary>
/// Interaction logic for SettingsPage.xaml
/// </summary>
public partial class SettingsPage : INavigableView<SettingsViewModel>
{
    public SettingsPage(SettingsViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = this;

        InitializeComponent();
    }

    public SettingsViewModel ViewModel { get; }
}
