using PelletecBridge.Contracts.Models;

namespace PelletecBridge.Contracts.Interfaces;

/// <summary>
/// Implemented by a bridge plug-in: the service loads it from its own folder and hands it the
/// patient the portal asks to open.
/// </summary>
public interface IBridgeInterface
{
    string Name { get; }
    string Version { get; }

    /// <summary>
    /// False when the program the plug-in bridges to cannot be reached now.
    /// </summary>
    Task<bool> IsAvailableAsync();

    /// <summary>
    /// Returns false when the plug-in could not handle the request.
    /// </summary>
    Task<bool> HandleBridgeRequestAsync(PatientInfo patientInfo);
}
