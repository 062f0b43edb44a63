/*
 * Adds a "nanopix" folder next to the running assembly to the process PATH, so DLL lookups that
 * search PATH can find it. The file also declares an attribute result holder and a callback
 * delegate shape.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Pelletec.Integration.NanoPix
{
    public static class NanoPixModule
    {
        public static void Initialize()
        {
            AddNanoPixPath();
        }
        public static void AddNanoPixPath()
        {
            var sourcePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (!string.IsNullOrEmpty(sourcePath))
            {
                string nanoPixPath = Path.Combine(sourcePath, "nanopix");
                var path = Environment.GetEnvironmentVariable("PATH");
                // The exact match on ';'-separated entries stops repeated calls from appending the
                // folder again. When PATH is unset, the new value starts with a lone separator.
                if (path == null || !path.Split(";").Contains(nanoPixPath))
                {
                    Environment.SetEnvironmentVariable("PATH", Environment.GetEnvironmentVariable("PATH") + ";" + nanoPixPath);
                }
            }
        }
    }

    public struct AttrResult
    {
        public int nVal;
        public float fVal;
        public string strVal;
    }

    public delegate void SdkCallbackEventHandler(int nEventID, int nEventLevel, string strMsg, int nParam1, int nParam2, int nPtrParamLen, IntPtr pParam);

}
