// Stand-in for the Pelletec.NTwain TWAIN library: the process-wide settings (DSM choice, trace
// log) and the trace log interface.
namespace Pelletec.NTwain;

public interface ILog
{
    bool IsDebugEnabled { get; set; }

    bool IsInfoEnabled { get; set; }

    bool IsErrorEnabled { get; set; }

    void Debug(string message);

    void Debug(string messageFormat, params object[] args);

    void Info(string message);

    void Info(string messageFormat, params object[] args);

    void Error(string message);

    void Error(string message, Exception exception);

    void Error(string messageFormat, Exception exception, params object[] args);
}

public class PlatformInfo
{
    public static PlatformInfo Current { get; } = new();

    /// <summary>
    /// Asks for the newer TWAIN data source manager. The stand-in has no manager to load and only
    /// reports the choice in its log.
    /// </summary>
    public bool PreferNewDSM { get; set; } = true;

    /// <summary>
    /// Where the library writes its trace; nothing is written while it is null.
    /// </summary>
    public ILog? Log { get; set; }
}
