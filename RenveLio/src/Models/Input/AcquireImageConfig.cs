/*
 * Image acquisition settings: blank pages are discarded and RGB at resolution 150 is used by
 * default, with UI, feeder and duplex off.
 */
using Pelletec.NTwain.Data;

namespace RenveLio.Models.Input;

public class AcquireImageConfig
{
    public bool ShowUI { get; set; }

    public bool UseAutoDocumentFeeder { get; set; }

    public bool UseDuplex { get; set; }

    public bool AutoDiscardBlankPages { get; set; } = true;

    public PixelType PixelType { get; set; } = PixelType.RGB;

    public int Resolution { get; set; } = 150;

    public string? ClientVersion { get; set; }
}
