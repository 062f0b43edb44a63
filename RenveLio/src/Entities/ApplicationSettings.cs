/*
 * Holds the application settings, with one section per supported integration, each starting from
 * its default.
 */
using RenveLio.ValueObjects;

namespace RenveLio.Entities;

public class ApplicationSettings
{
    /// <summary>
    /// Id has no setter and is always 1, so every instance carries the same key.
    /// </summary>
    public int Id { get; } = 1;
    public GeneralSettings GeneralSettings { get; set; } = new();
    public SchickSettings SchickSettings { get; set; } = new();
    public TwainSettings TwainSettings { get; set; } = new();
    public NanoPixSettings NanoPixSettings { get; set; } = new();
}
