/*
 * Lists four capture states: Ready, Capturing, Error and Finished.
 */
namespace RenveLio.Models.Enums;

public enum CaptureState
{
    Ready,
    Capturing,
    Error,
    Finished
}
