/*
 * Carries a capture driver's state change, with optional device name and message.
 */
using RenveLio.Models.Enums;

namespace RenveLio.Models.Events;

public record CaptureStatusEventArgs(
    DriverType DriverType,
    string? DeviceName,
    CaptureState State,
    string? Message = null);
