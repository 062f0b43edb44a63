// Stand-in for the Pelletec.NTwain TWAIN library: a data source. Its pages are the image files in
// its folder, in name order; each leaves the folder when it is transferred, as paper leaves a feeder.
using System.Runtime.InteropServices;
using OpenCvSharp;
using Pelletec.NTwain.Data;

namespace Pelletec.NTwain;

public class DataSource
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(200);
    private static readonly TimeSpan DisableWait = TimeSpan.FromSeconds(5);

    private static readonly Dictionary<string, FileFormat> PageFormats = new(StringComparer.OrdinalIgnoreCase)
    {
        [".png"] = FileFormat.Png,
        [".jpg"] = FileFormat.Jfif,
        [".jpeg"] = FileFormat.Jfif,
        [".bmp"] = FileFormat.Bmp,
        [".tif"] = FileFormat.Tiff,
        [".tiff"] = FileFormat.Tiff,
    };

    private readonly TwainSession _session;
    private readonly string _folder;

    // The transfers of the current enable, or null while the source is not enabled. Guarded by
    // the session's gate.
    private EnableRun? _run;

    internal DataSource(TwainSession session, string name, string folder)
    {
        _session = session;
        _folder = folder;
        Name = name;
    }

    public string Name { get; }

    public string Manufacturer => "Pelletec.NTwain stand-in";

    public string ProductFamily => "Folder source";

    public string Version => "1.0";

    public Capabilities Capabilities { get; } = new();

    private static ILog? Log => PlatformInfo.Current.Log;

    /// <summary>
    /// Enables the open source and starts transferring its pages on a background thread, one at
    /// a time. Pages that arrive later are transferred too while the source stays enabled. With
    /// autoDisable, the source disables itself once no page is left. The UI mode, modality and
    /// window are accepted and unused: the stand-in shows no UI.
    /// </summary>
    public ReturnCode Enable(SourceEnableMode mode, bool modal, bool autoDisable, IntPtr windowHandle)
    {
        var mechanism = Capabilities.ICapXferMech.GetCurrent();
        var run = new EnableRun(autoDisable, mechanism);
        run.Ready.UnionWith(ListPages(run));

        lock (_session.Gate)
        {
            if (_session.CurrentSource != this || _session.StateEx != State.SourceOpened)
            {
                Log?.Error($"Cannot enable source '{Name}' in state {_session.StateEx}.");
                return ReturnCode.Failure;
            }

            _run = run;
            _session.SetStateLocked(State.SourceEnabled);
        }

        Log?.Info($"Enabled source '{Name}' ({mechanism} transfers, auto disable {autoDisable}) with {run.Ready.Count} page(s) waiting.");
        _session.RaiseStateChanged();

        lock (_session.Gate)
        {
            // A StateChanged handler may have disabled the source already.
            if (_run == run)
            {
                run.Thread = new Thread(() => RunTransfers(run)) { IsBackground = true, Name = $"TWAIN source {Name}" };
                run.Thread.Start();
            }
        }

        return ReturnCode.Success;
    }

    /// <summary>
    /// Stops the transfers and brings the source back to opened, raising SourceDisabled. A page
    /// being transferred on another thread is finished first. Fails when the source is not enabled.
    /// </summary>
    public ReturnCode Disable()
    {
        EnableRun? run;
        Thread? worker;
        lock (_session.Gate)
        {
            run = _run;
            if (run == null)
            {
                return ReturnCode.Failure;
            }

            _run = null;
            worker = run.Thread;
        }

        run.Stop.Cancel();
        if (worker != null && worker != Thread.CurrentThread && !worker.Join(DisableWait))
        {
            Log?.Error($"Source '{Name}' is disabled while a transfer handler is still running.");
        }

        LeaveEnabled();
        return ReturnCode.Success;
    }

    /// <summary>
    /// Closes the source. Fails unless it is the open source and is not enabled.
    /// </summary>
    public ReturnCode Close()
    {
        lock (_session.Gate)
        {
            if (_session.CurrentSource != this || _session.StateEx != State.SourceOpened)
            {
                return ReturnCode.Failure;
            }

            _session.ClearSourceLocked();
        }

        Log?.Info($"Closed source '{Name}'.");
        _session.RaiseStateChanged();
        return ReturnCode.Success;
    }

    private void RunTransfers(EnableRun run)
    {
        while (!run.Stop.IsCancellationRequested)
        {
            var pages = ListPages(run);
            if (pages.Count == 0 && run.AutoDisable)
            {
                EndRun(run);
                return;
            }

            var page = TakeReadyPage(run, pages);
            if (page != null)
            {
                TransferPage(run, page, pages.Count);
                continue;
            }

            run.Stop.Token.WaitHandle.WaitOne(PollInterval);
        }
    }

    /// <summary>
    /// The first page, in name order, that is whole: one already there at enable time, or one
    /// whose size has held since the last look. Null when none can be read yet.
    /// </summary>
    private Page? TakeReadyPage(EnableRun run, List<string> pages)
    {
        foreach (var path in pages)
        {
            if (!run.Ready.Contains(path))
            {
                long length;
                try
                {
                    length = new FileInfo(path).Length;
                }
                catch (IOException)
                {
                    continue;
                }

                if (!run.Lengths.TryGetValue(path, out var seen) || seen != length)
                {
                    run.Lengths[path] = length;
                    continue;
                }
            }

            try
            {
                // Fails while another process still has the file open for writing.
                var bytes = File.ReadAllBytes(path);
                run.Lengths.Remove(path);
                return new Page(path, bytes);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException ex)
            {
                FailPage(run, path, ex);
                return null;
            }
        }

        return null;
    }

    private void TransferPage(EnableRun run, Page page, int pendingCount)
    {
        var info = ReadImageInfo(page.Bytes);
        if (info == null)
        {
            FailPage(run, page.Path, new InvalidDataException($"{Path.GetFileName(page.Path)} is not a readable image."));
            return;
        }

        if (!Step(run, State.TransferReady))
        {
            return;
        }

        _session.RaiseTransferReady(new TransferReadyEventArgs(pendingCount, info));

        // A TransferReady handler may have disabled the source: the page is then left in place.
        if (!Step(run, State.Transferring))
        {
            _session.RaiseTransferCanceled();
            return;
        }

        DataTransferredEventArgs? args = null;
        try
        {
            args = Deliver(run.Mechanism, page, info);
            File.Delete(page.Path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            args?.Release();
            FailPage(run, page.Path, ex);
            return;
        }

        Log?.Debug($"Transferred page {Path.GetFileName(page.Path)} ({info.ImageWidth}x{info.ImageLength}, {info.BitsPerPixel} bpp) by {run.Mechanism}.");
        try
        {
            _session.RaiseDataTransferred(args);
        }
        finally
        {
            args.Release();
        }

        AfterPage(run);
    }

    private static DataTransferredEventArgs Deliver(XferMech mechanism, Page page, TWImageInfo info)
    {
        var format = PageFormats[Path.GetExtension(page.Path)];
        if (mechanism == XferMech.File)
        {
            var folder = Path.Combine(Path.GetTempPath(), "Pelletec.NTwain");
            Directory.CreateDirectory(folder);
            var copy = Path.Combine(folder, $"{Guid.NewGuid():N}{Path.GetExtension(page.Path).ToLowerInvariant()}");
            File.WriteAllBytes(copy, page.Bytes);
            return new DataTransferredEventArgs(mechanism, IntPtr.Zero, 0, copy, format, info);
        }

        var native = Marshal.AllocHGlobal(page.Bytes.Length);
        Marshal.Copy(page.Bytes, 0, native, page.Bytes.Length);
        return new DataTransferredEventArgs(mechanism, native, page.Bytes.Length, null, format, info);
    }

    /// <summary>
    /// Reports a page that could not be transferred and skips it for the rest of this enable.
    /// </summary>
    private void FailPage(EnableRun run, string path, Exception exception)
    {
        run.Skipped.Add(path);
        Log?.Error($"Transfer of page {path} failed.", exception);
        if (!IsCurrent(run))
        {
            return;
        }

        _session.RaiseTransferError(new TransferErrorEventArgs(ReturnCode.Failure, new TWStatus(ConditionCode.Bummer), exception));
        if (_session.StopOnTransferError)
        {
            EndRun(run);
        }
        else
        {
            AfterPage(run);
        }
    }

    /// <summary>
    /// Back to transfer ready while pages are waiting, otherwise to source enabled.
    /// </summary>
    private void AfterPage(EnableRun run)
    {
        Step(run, ListPages(run).Count > 0 ? State.TransferReady : State.SourceEnabled);
    }

    /// <summary>
    /// Moves to the state if the run is still the source's current one.
    /// </summary>
    private bool Step(EnableRun run, State state)
    {
        bool changed;
        lock (_session.Gate)
        {
            if (_run != run)
            {
                return false;
            }

            changed = _session.SetStateLocked(state);
        }

        if (changed)
        {
            _session.RaiseStateChanged();
        }

        return true;
    }

    private bool IsCurrent(EnableRun run)
    {
        lock (_session.Gate)
        {
            return _run == run;
        }
    }

    /// <summary>
    /// The source disables itself, on its transfer thread.
    /// </summary>
    private void EndRun(EnableRun run)
    {
        lock (_session.Gate)
        {
            if (_run != run)
            {
                return;
            }

            _run = null;
        }

        run.Stop.Cancel();
        LeaveEnabled();
    }

    /// <summary>
    /// Walks the state down to source opened, one TWAIN state at a time, then raises SourceDisabled.
    /// </summary>
    private void LeaveEnabled()
    {
        while (true)
        {
            lock (_session.Gate)
            {
                var state = _session.StateEx;
                if (state <= State.SourceOpened)
                {
                    break;
                }

                _session.SetStateLocked(state > State.SourceEnabled ? State.SourceEnabled : State.SourceOpened);
            }

            _session.RaiseStateChanged();
        }

        Log?.Info($"Disabled source '{Name}'.");
        _session.RaiseSourceDisabled();
    }

    /// <summary>
    /// The image files in the source's folder, in name order, less those skipped in this enable.
    /// </summary>
    private List<string> ListPages(EnableRun run)
    {
        try
        {
            return Directory.EnumerateFiles(_folder)
                .Where(path => PageFormats.ContainsKey(Path.GetExtension(path)) && !run.Skipped.Contains(path))
                .Order(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The folder was removed or cannot be read: the feeder is empty.
            return [];
        }
    }

    private static TWImageInfo? ReadImageInfo(byte[] bytes)
    {
        if (bytes.Length == 0)
        {
            return null;
        }

        try
        {
            using var image = Cv2.ImDecode(bytes, ImreadModes.Unchanged);
            if (image.Empty())
            {
                return null;
            }

            var samples = image.Channels();
            return new TWImageInfo
            {
                ImageWidth = image.Width,
                ImageLength = image.Height,
                BitsPerPixel = (short)(image.ElemSize() * 8),
                SamplesPerPixel = (short)samples,
                PixelType = samples == 1 ? PixelType.Gray : PixelType.RGB,
            };
        }
        catch (OpenCVException)
        {
            return null;
        }
    }

    private sealed record Page(string Path, byte[] Bytes);

    private sealed class EnableRun(bool autoDisable, XferMech mechanism)
    {
        public bool AutoDisable { get; } = autoDisable;

        public XferMech Mechanism { get; } = mechanism;

        public CancellationTokenSource Stop { get; } = new();

        public Thread? Thread { get; set; }

        /// <summary>Pages that were there at enable time, taken without waiting.</summary>
        public HashSet<string> Ready { get; } = [];

        /// <summary>Sizes of later pages at the last look, to tell when they are whole.</summary>
        public Dictionary<string, long> Lengths { get; } = [];

        public HashSet<string> Skipped { get; } = [];
    }
}
