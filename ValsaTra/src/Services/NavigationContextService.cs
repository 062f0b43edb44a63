/*
 * Holds one pending context object, which a single Acquire call takes.
 */
namespace ValsaTra.Services;

public class NavigationContextService : INavigationContextService
{
    private object? _currentContext;
    
    public object? Acquire()
    {
        var context = _currentContext;
        // Clearing makes each context single-use: a second Acquire returns null until SetContext
        // runs again.
        _currentContext = null;
        return context;
    }

    public void SetContext(object context)
    {
        _currentContext = context;
    }
}
