/*
 * Code-behind for a window whose constructor only loads its XAML layout.
 */
using Wpf.Ui.Controls;
using UserControl = System.Windows.Controls.UserControl;

namespace ValsaTra.Views.Windows;

public partial class ImageViewerWindow
{
    private const float WindowScale = 0.8f;

    public ImageViewerWindow() => this.InitializeComponent();
}
