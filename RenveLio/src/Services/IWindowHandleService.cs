/*
 * Supplies a native window handle to callers as an IntPtr.
 */
namespace RenveLio.Services;

public interface IWindowHandleService
{
    IntPtr GetHandle();
}
