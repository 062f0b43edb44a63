/*
 * Gets and saves general, Schick, TWAIN and NanoPix settings, each saved through its own
 * asynchronous Save overload that returns a Result.
 */
using RenveLio.Models.Enums;
using RenveLio.ValueObjects;
using FluentResults;

namespace RenveLio.Services;

public interface ISettingsService
{
    /// <summary>
    /// The argument is a nullable DriverType, so a change need not name a driver.
    /// </summary>
    public event EventHandler<DriverType?>? SettingsChanged;

    GeneralSettings GetGeneralSettings();
    SchickSettings GetSchickSettings();
    TwainSettings GetTwainSettings();
    NanoPixSettings GetNanoPixSettings();
    
    Task<Result> Save(GeneralSettings generalSettings);
    
    Task<Result> Save(SchickSettings schickSettings);
    
    Task<Result> Save(TwainSettings twainSettings);

    Task<Result> Save(NanoPixSettings nanoPixSettings);
}
