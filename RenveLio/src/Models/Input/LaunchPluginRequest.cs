/*
 * Request body with optional patient details for launching a plugin.
 */
using PelletecBridge.Contracts.Models;

namespace RenveLio.Models.Input;

public class LaunchPluginRequest
{
    public PatientInfo? PatientInfo { get; set; }
}
