/*
 * Hosts the images page with the injected ImagesViewModel and sets the page itself as DataContext,
 * so XAML bindings reach the view model through the ViewModel property.
 */
using System.Windows.Controls;
using System.Windows.Input;
using ValsaTra.Services;
using ValsaTra.ViewModels.Pages;
using FluentResults;
using Wpf.Ui.Controls;
using ICommand = System.Windows.Input.ICommand;

namespace ValsaTra.Views.Pages;

/// <summary>
/// Interaction logic for ImagesPage.xaml
/// </summary>
public partial class ImagesPage : INavigableView<ImagesViewModel>
{
    public ImagesPage(ImagesViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = this;

        InitializeComponent();
    }

    public ImagesViewModel ViewModel { get; }
}
