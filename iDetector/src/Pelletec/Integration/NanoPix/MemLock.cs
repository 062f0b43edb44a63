using System;
using System.Runtime.InteropServices;

namespace Pelletec.Integration.NanoPix
{
    public class MemLock : IDisposable
    {
        private GCHandle IndicesHandle;
        public nint TargetAddr => IndicesHandle.Target == null ? IntPtr.Zero : IndicesHandle.AddrOfPinnedObject();
        public MemLock(object obj)
        {
            // Pinned so native code can keep the address until Dispose; objects that are not
            // blittable throw here.
            IndicesHandle = GCHandle.Alloc(obj, GCHandleType.Pinned);
        }

        public nint Addr()
        {
            return IndicesHandle.AddrOfPinnedObject();
        }

        public void Dispose()
        {
            IndicesHandle.Free();
        }
    }
}
