namespace RenveLio.Models.Enums;

/// <summary>
/// Determines an in-memory output format for the image buffer produced by a device scanner.
/// </summary>
public enum BufferOutputType
{
    /// <summary>
    /// JPEG is zero, so it is the default for an unset value.
    /// </summary>
    JPEG = 0,
    PDF
}
