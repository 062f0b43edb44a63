// Stand-in for the Pelletec.NTwain TWAIN library: the arguments of the session's transfer events.
using System.Runtime.InteropServices;
using Pelletec.NTwain.Data;

namespace Pelletec.NTwain;

public class TransferReadyEventArgs : EventArgs
{
    internal TransferReadyEventArgs(int pendingTransferCount, TWImageInfo pendingImageInfo)
    {
        PendingTransferCount = pendingTransferCount;
        PendingImageInfo = pendingImageInfo;
    }

    /// <summary>Pages waiting in the source, this one included.</summary>
    public int PendingTransferCount { get; }

    public TWImageInfo? PendingImageInfo { get; }
}

/// <summary>
/// One transferred page. The native memory and the file copy belong to the library and are
/// released once the DataTransferred handlers return, so read them inside a handler.
/// </summary>
public class DataTransferredEventArgs : EventArgs
{
    private readonly int _nativeLength;

    internal DataTransferredEventArgs(XferMech transferType, IntPtr nativeData, int nativeLength, string? fileDataPath, FileFormat imageFileFormat, TWImageInfo imageInfo)
    {
        TransferType = transferType;
        NativeData = nativeData;
        _nativeLength = nativeLength;
        FileDataPath = fileDataPath;
        ImageFileFormat = imageFileFormat;
        ImageInfo = imageInfo;
    }

    public XferMech TransferType { get; }

    /// <summary>The page's encoded file bytes in unmanaged memory (native transfers only).</summary>
    public IntPtr NativeData { get; private set; }

    /// <summary>A copy of the page's file (file transfers only).</summary>
    public string? FileDataPath { get; }

    /// <summary>The encoding of the page's bytes, in both native and file transfers.</summary>
    public FileFormat ImageFileFormat { get; }

    public TWImageInfo ImageInfo { get; }

#nullable disable annotations
    /// <summary>Memory transfers are not offered, so this is always null.</summary>
    public MemoryStream MemoryStream => null;
#nullable restore annotations

    /// <summary>
    /// The native data as a stream of the page's encoded file bytes.
    /// </summary>
    public Stream GetNativeImageStream()
    {
        if (NativeData == IntPtr.Zero)
        {
            throw new InvalidOperationException("There is no native data: the transfer was not native, or its handlers have returned.");
        }

        var bytes = new byte[_nativeLength];
        Marshal.Copy(NativeData, bytes, 0, _nativeLength);
        return new MemoryStream(bytes, writable: false);
    }

    internal void Release()
    {
        if (NativeData != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(NativeData);
            NativeData = IntPtr.Zero;
        }

        if (FileDataPath != null)
        {
            try
            {
                File.Delete(FileDataPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                PlatformInfo.Current.Log?.Error($"Could not delete the transferred file {FileDataPath}.", ex);
            }
        }
    }
}

public class TransferErrorEventArgs : EventArgs
{
    internal TransferErrorEventArgs(ReturnCode returnCode, TWStatus sourceStatus, Exception exception)
    {
        ReturnCode = returnCode;
        SourceStatus = sourceStatus;
        Exception = exception;
    }

    public ReturnCode ReturnCode { get; }

    public TWStatus SourceStatus { get; }

    public Exception Exception { get; }
}

/// <summary>
/// A page was announced with TransferReady but the source was disabled before it was transferred;
/// the page stays in the source.
/// </summary>
public class TransferCanceledEventArgs : EventArgs
{
}
