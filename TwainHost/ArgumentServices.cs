using FluentResults;
using RenveLio.Models.Enums;
using RenveLio.Services;
using RenveLio.ValueObjects;

namespace TwainHost;

/// <summary>
/// Settings from the host's arguments: the service process holds the settings database open.
/// Only the TWAIN settings matter here, and nothing is saved.
/// </summary>
public class ArgumentSettings(TwainSettings twain) : ISettingsService
{
    public event EventHandler<DriverType?>? SettingsChanged { add { } remove { } }

    public GeneralSettings GetGeneralSettings() => new();
    public SchickSettings GetSchickSettings() => new();
    public TwainSettings GetTwainSettings() => twain;
    public NanoPixSettings GetNanoPixSettings() => new();

    public Task<Result> Save(GeneralSettings generalSettings) => NotSaved;
    public Task<Result> Save(SchickSettings schickSettings) => NotSaved;
    public Task<Result> Save(TwainSettings twainSettings) => NotSaved;
    public Task<Result> Save(NanoPixSettings nanoPixSettings) => NotSaved;

    private static Task<Result> NotSaved => Task.FromResult(Result.Fail("TwainHost takes its settings from its arguments."));
}

public class ArgumentWindowHandle(nint handle) : IWindowHandleService
{
    public nint GetHandle() => handle;
}
