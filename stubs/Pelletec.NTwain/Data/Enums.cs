// Stand-in for the Pelletec.NTwain TWAIN library: the TWAIN constants the service uses, with the
// numbers the TWAIN specification gives them.
namespace Pelletec.NTwain.Data;

public enum ReturnCode
{
    Success = 0,
    Failure = 1
}

public enum ConditionCode
{
    Success = 0,
    /// <summary>A failure with no more specific reason.</summary>
    Bummer = 1,
    SeqError = 11
}

[Flags]
public enum DataGroups
{
    Image = 0x2,
    Audio = 0x4
}

public enum XferMech
{
    Native = 0,
    File = 1,
    Memory = 2
}

public enum FileFormat
{
    Tiff = 0,
    Bmp = 2,
    Jfif = 4,
    Png = 7
}

public enum PixelType
{
    BlackWhite = 0,
    Gray = 1,
    RGB = 2
}

public enum BlankPage
{
    Disable = -2,
    Auto = -1
}

public enum BoolType
{
    False = 0,
    True = 1
}

public enum SourceEnableMode
{
    NoUI,
    ShowUI
}
