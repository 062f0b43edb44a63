/*
 * Attached property that runs a bound command whenever the window holding an element becomes
 * hidden. Setting it on a FrameworkElement subscribes to its window's IsVisibleChanged. If the
 * element is already loaded, this happens at once; otherwise it waits for the element's Loaded
 * event, when the window can be found.
 */
using System.Windows;
using System.Windows.Input;

namespace ValsaTra.Behaviors;

public class WindowBehavior
{
    public static readonly DependencyProperty HiddenCommandProperty = DependencyProperty.RegisterAttached(
        "HiddenCommand", 
        typeof(ICommand), 
        typeof(WindowBehavior), 
        new UIPropertyMetadata(HiddenCommandChanged)
    );

    public static ICommand GetHiddenCommand(DependencyObject obj)
    {
        return (ICommand)obj.GetValue(HiddenCommandProperty);
    }

    public static void SetHiddenCommand(DependencyObject obj, ICommand value)
    {
        obj.SetValue(HiddenCommandProperty, value);
    }
    
    private static void HiddenCommandChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
    {
        if (target is not FrameworkElement element) return;
        // Window.GetWindow can be null while the element is not yet inside a window, so the code
        // checks it before subscribing.
        var window = Window.GetWindow(target);
        if (element.IsLoaded)
        {
            if (e.NewValue != null && window != null)
            {
                window.IsVisibleChanged += OnWindowVisibleChanged;
            }
        }
        else
        {
            element.Loaded += OnElementLoaded;
        }
        if (e.OldValue != null && window != null)
        {
            window.IsVisibleChanged -= OnWindowVisibleChanged;
        }

        return;

        void OnElementLoaded(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow((FrameworkElement)sender);
            if (window != null)
            {
                window.IsVisibleChanged += OnWindowVisibleChanged;
            }
            // The handler detaches itself, so only the first Loaded event subscribes to the
            // window.
            element.Loaded -= OnElementLoaded;
        }
        
        void OnWindowVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The command is read from the property when the event fires, so the current value is
            // used. It runs with a null parameter only when the window turns invisible; becoming
            // visible does nothing.
            if (e.NewValue is false)
            {
                GetHiddenCommand(element)?.Execute(null);
            }
        }
    }
}
