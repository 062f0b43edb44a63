// Stand-in for WPF's System.Windows.Threading.Dispatcher (WindowsBase), for the service's build
// without WPF: BeginInvoke runs the delegate later, on the thread pool, off the caller's stack.
namespace System.Windows.Threading;

public class Dispatcher
{
    public static Dispatcher CurrentDispatcher { get; } = new();

    public void BeginInvoke(Delegate method, params object?[] args)
    {
        ThreadPool.QueueUserWorkItem(_ => method.DynamicInvoke(args));
    }
}
