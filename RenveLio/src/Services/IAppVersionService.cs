/*
 * Exposes the application's semantic version and a MachineInfo describing the machine.
 */
using RenveLio.Models.Output;
using NuGet.Versioning;

namespace RenveLio.Services;

public interface IAppVersionService
{
    SemanticVersion Version { get; }
    MachineInfo GetMachineInfo();
}
