/*
 * Identifies the acquisition driver that an integration or setting belongs to.
 */
namespace RenveLio.Models.Enums;

public enum DriverType
{
    Twain,
    Schick,
    Wia,
    NanoPix,
    RadiologyWorksDementia
}
