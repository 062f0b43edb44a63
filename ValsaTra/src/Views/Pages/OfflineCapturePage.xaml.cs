/*
 * Hosts the offline capture page with the injected OfflineCaptureViewModel and sets the page
 * itself as DataContext, so XAML binds through the ViewModel property.
 */
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using ValsaTra.ViewModels.Pages;
using Wpf.Ui.Controls;

namespace ValsaTra.Views.Pages;

/// <summary>
/// Interaction logic for OfflineCapturePage.xaml
/// </summary>
public partial class OfflineCapturePage : INavigableView<OfflineCaptureViewModel>
{
    public OfflineCapturePage(OfflineCaptureViewModel viewModel)
    {
        ViewModel = viewModel;
        // DataContext is set before InitializeComponent, so bindings resolve against this page as
        // soon as the markup loads.
        DataContext = this;

        InitializeComponent();
    }

    public OfflineCaptureViewModel ViewModel { get; }
}
