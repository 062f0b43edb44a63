/*
 * Page view model whose navigation callbacks do nothing on arrival or departure.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Wpf.Ui.Controls;

namespace ValsaTra.ViewModels.Pages;
public class HomeViewModel : ObservableObject, INavigationAware
{
    public void OnNavigatedFrom()
    {
    }

    public void OnNavigatedTo()
    {
    }
}
