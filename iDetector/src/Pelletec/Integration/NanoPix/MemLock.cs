/*
 * Pins a managed object with a GCHandle so native code can be given its fixed address. The address
 * stays valid until Dispose frees the handle, so use it inside a using block.
 */
using System;
using System.Runtime.InteropServices;

namespace Pelletec.Integration.NanoPix
{
    public class MemLock : IDisposable
    {
        private GCHandle _handle;
        public nint TargetAddr => _handle.Target == null ? IntPtr.Zero : _handle.AddrOfPinnedObject();
        public MemLock(object obj)
        {
            _handle = GCHandle.Alloc(obj, GCHandleType.Pinned);
        }

        public nint Addr()
        {
            return _handle.AddrOfPinnedObject();
        }

        public void Dispose()
        {
            _handle.Free();
        }
    }
}
