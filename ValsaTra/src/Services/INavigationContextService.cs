/*
 * Contract for handing one object from one navigation step to the next.
 */
namespace ValsaTra.Services;

public interface INavigationContextService
{
    object? Acquire();

    void SetContext(object context);
}
