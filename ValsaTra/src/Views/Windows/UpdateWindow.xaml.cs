/*
 * Window shown during an update; AppVersionService sets itself as its DataContext.
 */
namespace ValsaTra.Views.Windows;

public partial class UpdateWindow
{
    public UpdateWindow() => InitializeComponent();
}
