/*
 * Code-behind for two offline capture controls. CaptureView only loads its markup. CapturedImages
 * exposes an image collection and a delete command as dependency properties for a parent to bind.
 * Double-clicking an image in it opens a modal viewer that keeps the image's aspect ratio and fits
 * within 95 percent of the maximized primary screen area.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ValsaTra.ViewModels.Pages;
using ValsaTra.Views.Pages.OfflineCapture;
using Image = Wpf.Ui.Controls.Image;
using ValsaTra.Views.Windows;
using RenveLio.Models.Output;

namespace ValsaTra.Views.Pages.OfflineCapture;

public partial class CaptureView
{
    public CaptureView()
    {
        InitializeComponent();
    }
}

public partial class CapturedImages
{
    /// <summary>
    /// Both properties default to null until a parent binds them.
    /// </summary>
    public static readonly DependencyProperty DeleteImageCommandProperty =
        DependencyProperty.Register("DeleteImageCommand", typeof(ICommand), typeof(CapturedImages),
            new PropertyMetadata(null));

    public static readonly DependencyProperty ImagesProperty =
        DependencyProperty.Register("Images", typeof(Collection<ImageCaptureResult>), typeof(CapturedImages),
            new PropertyMetadata(null));

    public CapturedImages()
    {
        InitializeComponent();
    }

    public ICommand DeleteImageCommand
    {
        get => (ICommand)GetValue(DeleteImageCommandProperty);
        set => SetValue(DeleteImageCommandProperty, value);
    }

    public Collection<ImageCaptureResult> Images
    {
        get => (Collection<ImageCaptureResult>)GetValue(ImagesProperty);
        set
        {
            SetValue(ImagesProperty, value);
        }
    }

    private void Image_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is Image { DataContext: ImageCaptureResult image })
        {
            // Width is cast to double so the aspect ratio is not truncated by integer division.
            var ratio = (double)image.Width / image.Height;
            var maximizedPrimaryScreenWidth = SystemParameters.MaximizedPrimaryScreenWidth * 0.95f;
            var maximizedPrimaryScreenHeight = SystemParameters.MaximizedPrimaryScreenHeight * 0.95f;
            var screenRatio = maximizedPrimaryScreenWidth / maximizedPrimaryScreenHeight;

            int w, h;

            // Images wider than the screen area are bound by width, and others by height. For
            // example, a 4000x3000 image has ratio 1.333, and a 1920x1040 maximized area gives
            // 1824x988 with ratio 1.846. The image is therefore height-bound, giving h 988 and w
            // 1317.
            if (ratio > screenRatio)
            {
                w = (int)maximizedPrimaryScreenWidth;
                h = (int)(maximizedPrimaryScreenWidth / ratio);
            }
            else
            {
                h = (int)maximizedPrimaryScreenHeight;
                w = (int)(maximizedPrimaryScreenHeight * ratio);
            }

            var window = new ImageViewerWindow
            {
                DataContext = image,
                Width = w,
                Height = h,
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };

            // The viewer's DataContext is the clicked image, and ShowDialog blocks until the
            // viewer is closed.
            window.ShowDialog();
        }
    }
}
