// Stand-in for the Pelletec.NTwain TWAIN library: the TWAIN data structures the service uses
// (application identity, 16.16 fixed-point numbers, image info and source status).
using System.Globalization;
using System.Reflection;

namespace Pelletec.NTwain.Data;

public class TWIdentity
{
    private TWIdentity(string productName, string version, DataGroups dataGroups)
    {
        ProductName = productName;
        Version = version;
        DataGroups = dataGroups;
    }

    internal string ProductName { get; }

    internal string Version { get; }

    internal DataGroups DataGroups { get; }

    /// <summary>
    /// The application's identity, named and versioned after the given assembly.
    /// </summary>
    public static TWIdentity CreateFromAssembly(DataGroups supportedGroups, Assembly? assembly)
    {
        var name = assembly?.GetName();
        return new TWIdentity(name?.Name ?? "Unknown application", name?.Version?.ToString() ?? "0.0", supportedGroups);
    }
}

/// <summary>
/// A TWAIN fixed-point number: 16 bits of whole part and 16 bits of fraction.
/// </summary>
public readonly struct TWFix32 : IEquatable<TWFix32>
{
    private readonly int _raw;

    private TWFix32(int raw)
    {
        _raw = raw;
    }

    public static explicit operator TWFix32(float value) => new((int)MathF.Round(value * 65536f));

    public static implicit operator float(TWFix32 value) => value._raw / 65536f;

    public bool Equals(TWFix32 other) => _raw == other._raw;

    public override bool Equals(object? obj) => obj is TWFix32 other && Equals(other);

    public override int GetHashCode() => _raw;

    public override string ToString() => ((float)this).ToString(CultureInfo.InvariantCulture);
}

/// <summary>
/// The size and pixel layout of the page about to be transferred.
/// </summary>
public class TWImageInfo
{
    public int ImageWidth { get; init; }

    public int ImageLength { get; init; }

    public short BitsPerPixel { get; init; }

    public short SamplesPerPixel { get; init; }

    public PixelType PixelType { get; init; }
}

public class TWStatus
{
    public TWStatus(ConditionCode conditionCode)
    {
        ConditionCode = conditionCode;
    }

    public ConditionCode ConditionCode { get; }
}
