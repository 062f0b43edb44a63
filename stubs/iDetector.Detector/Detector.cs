// Stand-in for the iRay sensor SDK's Detector (a NanoPix sensor): the sensor's working folder
// stands for the device, and an image file dropped into its "exposures" subfolder is an exposure.
using System.Runtime.InteropServices;
using OpenCvSharp;
using Pelletec.Integration.NanoPix;

namespace iDetector;

public class Detector : IDisposable
{
    public enum Commands
    {
        CMD_CONNECT = 1,
        CMD_DISCONNECT = 2,
        CMD_SET_CORRECT_OPTIONS = 3
    }

    public enum Attrs
    {
        ATTR_CONNECTION_STATE = 1,
        ATTR_DETECTOR_IN_LEVEL = 2
    }

    private const int EVENT_IMAGE_READY = 1001;

    private string? _exposureFolder;
    private SdkCallbackEventHandler? _callback;
    private volatile bool _connected;
    private volatile bool _busy;
    private Timer? _watchTimer;
    private int _delivering;

    /// <summary>
    /// Returns 0 when the working folder exists, non-zero otherwise.
    /// </summary>
    public int Create(string workingDir, SdkCallbackEventHandler callback)
    {
        if (!Directory.Exists(workingDir))
        {
            return 1;
        }

        _exposureFolder = Path.Combine(workingDir, "exposures");
        Directory.CreateDirectory(_exposureFolder);
        _callback = callback;
        _watchTimer = new Timer(_ => DeliverExposures(), null, 200, 200);
        return 0;
    }

    public int SyncInvoke(int cmd, int timeout) => SyncInvoke(cmd, 0, timeout);

    public int SyncInvoke(int cmd, int param, int timeout)
    {
        if (_exposureFolder == null)
        {
            return 1;
        }

        switch ((Commands)cmd)
        {
            case Commands.CMD_CONNECT:
                _connected = true;
                return 0;
            case Commands.CMD_DISCONNECT:
                _connected = false;
                return 0;
            case Commands.CMD_SET_CORRECT_OPTIONS:
                return 0;
            default:
                return 1;
        }
    }

    public int GetAttr(int attr, ref AttrResult result)
    {
        switch ((Attrs)attr)
        {
            case Attrs.ATTR_CONNECTION_STATE:
                result.nVal = (int)(_connected ? Enm_ConnectionState.Enm_ConnState_OK : Enm_ConnectionState.Enm_ConnState_NotConnected);
                return 0;
            case Attrs.ATTR_DETECTOR_IN_LEVEL:
                result.nVal = (int)(_busy ? Enm_DetectorState.Enm_State_Busy : Enm_DetectorState.Enm_State_Ready);
                return 0;
            default:
                return 1;
        }
    }

    /// <summary>
    /// Hands each exposure file, oldest name first, to the callback as 16-bit grey samples, then
    /// removes it. Runs only while connected, one delivery at a time.
    /// </summary>
    private void DeliverExposures()
    {
        if (!_connected || Interlocked.Exchange(ref _delivering, 1) == 1)
        {
            return;
        }

        try
        {
            foreach (var file in Directory.GetFiles(_exposureFolder!).Order())
            {
                using var read = Cv2.ImRead(file, ImreadModes.Grayscale | ImreadModes.AnyDepth);
                if (read.Empty())
                {
                    continue;
                }

                _busy = true;
                using var samples = new Mat();
                // 8-bit files are widened to the sensor's 16-bit range.
                read.ConvertTo(samples, MatType.CV_16UC1, read.Depth() == MatType.CV_16U ? 1 : 257);

                var image = new IRayImage
                {
                    nWidth = samples.Width,
                    nHeight = samples.Height,
                    nBytesPerPixel = 2,
                    pData = samples.Data
                };
                var imagePtr = Marshal.AllocHGlobal(Marshal.SizeOf<IRayImage>());
                try
                {
                    Marshal.StructureToPtr(image, imagePtr, false);
                    _callback?.Invoke(EVENT_IMAGE_READY, 0, "Image ready", 0, 0, Marshal.SizeOf<IRayImage>(), imagePtr);
                }
                finally
                {
                    Marshal.FreeHGlobal(imagePtr);
                    _busy = false;
                }

                File.Delete(file);
            }
        }
        catch (IOException)
        {
            // A file still being written is picked up on the next pass.
        }
        finally
        {
            Interlocked.Exchange(ref _delivering, 0);
        }
    }

    public void Dispose()
    {
        _connected = false;
        _watchTimer?.Dispose();
        _watchTimer = null;
    }
}
