// Stand-ins for the services the tray app hands the imaging service: it has no window, no update
// feed, and reports this build's version and the machine it runs on.
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using NuGet.Versioning;
using RenveLio.Models.Enums;
using RenveLio.Models.Output;
using RenveLio.Services;
using Serilog;

namespace Start;

public class WindowHandleStandIn : IWindowHandleService
{
    public IntPtr GetHandle() => IntPtr.Zero;
}

public class AppVersionStandIn : IAppVersionService
{
    private static readonly Version AssemblyVersion = typeof(AppVersionStandIn).Assembly.GetName().Version!;

    public SemanticVersion Version { get; } = new(AssemblyVersion.Major, AssemblyVersion.Minor, AssemblyVersion.Build);

    public MachineInfo GetMachineInfo() => new()
    {
        MachineName = Environment.MachineName,
        UniqueIdentifier = MachineId(),
        OperatingSystem = RuntimeInformation.OSDescription,
        OperatingSystemVersion = Environment.OSVersion.VersionString,
        DotNetVersion = RuntimeInformation.FrameworkDescription,
        AisVersion = Version.ToString()
    };

    /// <summary>
    /// The system's machine id where it has one, else a hash of the machine's name: the same on
    /// every run.
    /// </summary>
    private static string MachineId()
    {
        const string machineIdFile = "/etc/machine-id";
        return File.Exists(machineIdFile)
            ? File.ReadAllText(machineIdFile).Trim()
            : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName)));
    }
}

public class UpdateStandIn(ILogger logger) : IUpdateService
{
    public UpdateType UpdateType => UpdateType.Unknown;

    public Task UpdateApplication()
    {
        logger.Information("Update requested, but there is no update feed here.");
        return Task.CompletedTask;
    }
}
