/*
 * Fetches the main window's Win32 handle once at construction and returns that same value on every
 * call.
 */
using ValsaTra.Views.Windows;
using RenveLio.Services;
using System.Windows.Interop;

namespace ValsaTra.Services;

public class WindowHandleService : IWindowHandleService
{
    private readonly nint _handle;
    
    public WindowHandleService(MainWindow mainWindow)
    {
        // EnsureHandle creates the handle if the window has not been shown yet.
        _handle = new WindowInteropHelper(mainWindow).EnsureHandle();
    }
    
    public nint GetHandle()
    {
        return _handle;
    }
}
