/*
 * Observable view model for the main window that declares no members.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ValsaTra.ViewModels.Windows;
public class MainWindowViewModel : ObservableObject
{
}
