// Stand-in for the Pelletec.NTwain TWAIN library: the session with the data source manager. The
// sources are the subfolders of TWAIN_SOURCES_FOLDER (default: %LOCALAPPDATA%\TwainSources).
using System.Collections;
using Pelletec.NTwain.Data;
using TwainState = Pelletec.NTwain.State;

namespace Pelletec.NTwain;

/// <summary>
/// The TWAIN states, numbered as in the TWAIN specification.
/// </summary>
public enum State
{
    DsmUnloaded = 1,
    DsmOpened = 3,
    SourceOpened = 4,
    SourceEnabled = 5,
    TransferReady = 6,
    Transferring = 7
}

public class TwainSession : IEnumerable<DataSource>
{
    internal const string SourcesFolderVariable = "TWAIN_SOURCES_FOLDER";

    private readonly TWIdentity _appIdentity;
    private TwainState _state = TwainState.DsmUnloaded;
    private volatile bool _stopOnTransferError;

    public TwainSession(TWIdentity appIdentity)
    {
        _appIdentity = appIdentity;
    }

    public event EventHandler? StateChanged;
    public event EventHandler<TransferReadyEventArgs>? TransferReady;
    public event EventHandler<DataTransferredEventArgs>? DataTransferred;
    public event EventHandler<TransferErrorEventArgs>? TransferError;
    public event EventHandler<TransferCanceledEventArgs>? TransferCanceled;
    public event EventHandler? SourceDisabled;

    /// <summary>Kept for the caller; the stand-in shows no windows.</summary>
    public bool EnableWindowFocus { get; set; }

    /// <summary>Kept for the caller; the stand-in shows no splash screen.</summary>
    public int SplashScreenDelayMs { get; set; }

    /// <summary>
    /// When set, a transfer error ends the source's transfers and disables it.
    /// </summary>
    public bool StopOnTransferError
    {
        get => _stopOnTransferError;
        set => _stopOnTransferError = value;
    }

    /// <summary>The TWAIN state number.</summary>
    public int State => (int)StateEx;

    public TwainState StateEx
    {
        get
        {
            lock (Gate)
            {
                return _state;
            }
        }
    }

#nullable disable annotations
    /// <summary>The open source, or null when none is open.</summary>
    public DataSource CurrentSource { get; private set; }
#nullable restore annotations

    /// <summary>Guards the state, the current source and its enabled run.</summary>
    internal object Gate { get; } = new();

    internal static string SourcesFolder
    {
        get
        {
            var folder = Environment.GetEnvironmentVariable(SourcesFolderVariable);
            return string.IsNullOrEmpty(folder)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "TwainSources")
                : folder;
        }
    }

    internal static ILog? Log => PlatformInfo.Current.Log;

    public ReturnCode Open()
    {
        lock (Gate)
        {
            if (_state >= TwainState.DsmOpened)
            {
                return ReturnCode.Success;
            }

            _state = TwainState.DsmOpened;
        }

        Log?.Info($"Opened the {(PlatformInfo.Current.PreferNewDSM ? "new" : "legacy")} data source manager for {_appIdentity.ProductName} {_appIdentity.Version}; sources are in {SourcesFolder}.");
        RaiseStateChanged();
        return ReturnCode.Success;
    }

    /// <summary>
    /// Closes the data source manager. Fails while a source is open.
    /// </summary>
    public ReturnCode Close()
    {
        lock (Gate)
        {
            if (_state != TwainState.DsmOpened)
            {
                return ReturnCode.Failure;
            }

            _state = TwainState.DsmUnloaded;
        }

        Log?.Info("Closed the data source manager.");
        RaiseStateChanged();
        return ReturnCode.Success;
    }

    /// <summary>
    /// Opens the source of that name. Fails when no source is by that name, or when the session is
    /// not open or already has a source open.
    /// </summary>
    public ReturnCode OpenSource(string sourceName)
    {
        if (string.IsNullOrEmpty(sourceName) || sourceName != Path.GetFileName(sourceName) || sourceName is "." or "..")
        {
            Log?.Error($"No source can be named '{sourceName}'.");
            return ReturnCode.Failure;
        }

        var folder = Path.Combine(SourcesFolder, sourceName);
        if (!Directory.Exists(folder))
        {
            Log?.Error($"Source '{sourceName}' not found: there is no folder {folder}.");
            return ReturnCode.Failure;
        }

        lock (Gate)
        {
            if (_state != TwainState.DsmOpened)
            {
                Log?.Error($"Cannot open source '{sourceName}' in state {_state}.");
                return ReturnCode.Failure;
            }

            CurrentSource = new DataSource(this, sourceName, folder);
            _state = TwainState.SourceOpened;
        }

        Log?.Info($"Opened source '{sourceName}'.");
        RaiseStateChanged();
        return ReturnCode.Success;
    }

    public IEnumerator<DataSource> GetEnumerator()
    {
        if (StateEx < TwainState.DsmOpened)
        {
            yield break;
        }

        var root = SourcesFolder;
        if (!Directory.Exists(root))
        {
            yield break;
        }

        foreach (var folder in Directory.GetDirectories(root).Order(StringComparer.OrdinalIgnoreCase))
        {
            yield return new DataSource(this, Path.GetFileName(folder), folder);
        }
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>Sets the state; the caller holds <see cref="Gate"/>. Returns whether it changed.</summary>
    internal bool SetStateLocked(TwainState state)
    {
        if (_state == state)
        {
            return false;
        }

        _state = state;
        return true;
    }

    /// <summary>Lets go of a closed source; the caller holds <see cref="Gate"/>.</summary>
    internal void ClearSourceLocked()
    {
        CurrentSource = null;
        _state = TwainState.DsmOpened;
    }

    internal void RaiseStateChanged()
    {
        Log?.Debug($"State changed to {StateEx}.");
        Raise(StateChanged, EventArgs.Empty, nameof(StateChanged));
    }

    internal void RaiseTransferReady(TransferReadyEventArgs args) => Raise(TransferReady, args, nameof(TransferReady));

    internal void RaiseDataTransferred(DataTransferredEventArgs args) => Raise(DataTransferred, args, nameof(DataTransferred));

    internal void RaiseTransferError(TransferErrorEventArgs args) => Raise(TransferError, args, nameof(TransferError));

    internal void RaiseTransferCanceled() => Raise(TransferCanceled, new TransferCanceledEventArgs(), nameof(TransferCanceled));

    internal void RaiseSourceDisabled() => Raise(SourceDisabled, EventArgs.Empty, nameof(SourceDisabled));

    // Events are raised without holding the gate, so handlers may call back into the session. A
    // handler's exception is logged rather than let loose on the transfer thread.
    private void Raise<T>(EventHandler<T>? handler, T args, string name)
    {
        try
        {
            handler?.Invoke(this, args);
        }
        catch (Exception ex)
        {
            Log?.Error($"A {name} handler threw.", ex);
        }
    }

    private void Raise(EventHandler? handler, EventArgs args, string name)
    {
        try
        {
            handler?.Invoke(this, args);
        }
        catch (Exception ex)
        {
            Log?.Error($"A {name} handler threw.", ex);
        }
    }
}
