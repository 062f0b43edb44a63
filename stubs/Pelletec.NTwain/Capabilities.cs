// Stand-in for the Pelletec.NTwain TWAIN library: a source's capabilities. Each lists the values
// the source supports; a value outside that list is refused.
using Pelletec.NTwain.Data;

namespace Pelletec.NTwain;

public interface ICapWrapper<T>
{
    bool CanGet { get; }

    bool CanSet { get; }

    bool CanReset { get; }

    IEnumerable<T> GetValues();

    T GetCurrent();

    ReturnCode SetValue(T value);

    ReturnCode Reset();
}

public class Capabilities
{
    internal Capabilities()
    {
    }

    /// <summary>Native and File; Memory is not offered.</summary>
    public ICapWrapper<XferMech> ICapXferMech { get; } = new CapWrapper<XferMech>(XferMech.Native, XferMech.Native, XferMech.File);

    /// <summary>Settable and read back; a file transfer hands over a copy of the page in its own encoding.</summary>
    public ICapWrapper<FileFormat> ICapImageFileFormat { get; } = new CapWrapper<FileFormat>(FileFormat.Tiff, FileFormat.Tiff, FileFormat.Bmp, FileFormat.Jfif, FileFormat.Png);

    public ICapWrapper<PixelType> ICapPixelType { get; } = new CapWrapper<PixelType>(PixelType.Gray, PixelType.BlackWhite, PixelType.Gray, PixelType.RGB);

    public ICapWrapper<TWFix32> ICapXResolution { get; } = new CapWrapper<TWFix32>((TWFix32)300f, Resolutions());

    public ICapWrapper<TWFix32> ICapYResolution { get; } = new CapWrapper<TWFix32>((TWFix32)300f, Resolutions());

    public ICapWrapper<BlankPage> ICapAutoDiscardBlankPages { get; } = new CapWrapper<BlankPage>(BlankPage.Disable, BlankPage.Disable, BlankPage.Auto);

    public ICapWrapper<BoolType> CapAutoFeed { get; } = new CapWrapper<BoolType>(BoolType.True, BoolType.False, BoolType.True);

    public ICapWrapper<BoolType> CapDuplexEnabled { get; } = new CapWrapper<BoolType>(BoolType.False, BoolType.False, BoolType.True);

    private static TWFix32[] Resolutions() => [(TWFix32)75f, (TWFix32)100f, (TWFix32)150f, (TWFix32)200f, (TWFix32)300f, (TWFix32)600f];
}

internal sealed class CapWrapper<T> : ICapWrapper<T>
{
    private readonly T[] _values;
    private readonly T _default;
    private T _current;

    public CapWrapper(T defaultValue, params T[] values)
    {
        _values = values;
        _default = defaultValue;
        _current = defaultValue;
    }

    /// <summary>
    /// CanGet, CanSet and CanReset are fixed at true in this stub, while NTwain takes them from the
    /// operations the source reports it supports.
    /// </summary>
    public bool CanGet => true;

    public bool CanSet => true;

    public bool CanReset => true;

    public IEnumerable<T> GetValues() => [.. _values];

    public T GetCurrent() => _current;

    public ReturnCode SetValue(T value)
    {
        if (!_values.Contains(value))
        {
            return ReturnCode.Failure;
        }

        _current = value;
        return ReturnCode.Success;
    }

    public ReturnCode Reset()
    {
        _current = _default;
        return ReturnCode.Success;
    }
}
