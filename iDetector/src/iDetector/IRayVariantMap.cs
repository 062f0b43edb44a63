using System;
using System.Runtime.InteropServices;

namespace iDetector
{
    /// <summary>
    /// Value of an IRayVariant: vt names the field that holds the data.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)] //设置字节对齐
    public struct IRayVariantVal
    {
        public int nVal;
        public float fVal;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public String strVal;
    };

    /// <summary>
    /// Image properties keyed by Enm_ImageTag: nItems entries at pItems, in the driver's memory.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)] //设置字节对齐
    public struct IRayVariantMap
    {
        public int nItems;
        public IntPtr pItems;
    };
}
