/*
 * Reads and writes the general and per-driver settings sections held in one ApplicationSettings
 * record. Each save loads the current record, replaces one section, stores the whole record back,
 * and for driver sections raises SettingsChanged with that driver type. General settings are
 * range-checked first, and Schick settings are stored only after their service answers at the new
 * base URL.
 */
using RenveLio.Models.Enums;
using RenveLio.Repositories;
using RenveLio.ValueObjects;
using DSIO.Api.Sdk.Client;
using FluentResults;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace RenveLio.Services;

public class SettingsService(
  ISettingsRepository settingsRepository,
  IServiceProvider serviceProvider,
  ILogger logger)
  : ISettingsService
{
  /// <summary>
  /// The argument names the driver type whose settings were just stored.
  /// </summary>
  public event EventHandler<DriverType?>? SettingsChanged;

  public GeneralSettings GetGeneralSettings()
  {
    // Every getter reloads the record, so it returns the values from the latest save.
    var applicationSettings = settingsRepository.GetApplicationSettings();
    return applicationSettings.GeneralSettings;
  }

  public TwainSettings GetTwainSettings()
  {
    var applicationSettings = settingsRepository.GetApplicationSettings();
    return applicationSettings.TwainSettings;
  }

  public SchickSettings GetSchickSettings()
  {
    var applicationSettings = settingsRepository.GetApplicationSettings();
    return applicationSettings.SchickSettings;
  }

  public NanoPixSettings GetNanoPixSettings()
  {
    var applicationSettings = settingsRepository.GetApplicationSettings();
    return applicationSettings.NanoPixSettings;
  }

  public Task<Result> Save(GeneralSettings generalSettings)
  {
    // Retention runs from 1 to 90 days.
    switch (generalSettings.ImageRetentionDays)
    {
      // Checked before loading so out-of-range values change nothing: 0 fails the lower bound, 91
      // fails the upper, and 1 to 90 are stored.
      case > 90:
        return Task.FromResult(Result.Fail("Image retention is limited to 90 days."));
      case < 1:
        return Task.FromResult(Result.Fail("Image retention must be set to at least 1 day."));
    }

    var settings = settingsRepository.GetApplicationSettings();
    settings.GeneralSettings = generalSettings;

    settingsRepository.Save(settings);

    return Task.FromResult(Result.Ok());
  }

  public Task<Result> Save(TwainSettings twainSettings)
  {
    var settings = settingsRepository.GetApplicationSettings();
    settings.TwainSettings = twainSettings;

    settingsRepository.Save(settings);

    SettingsChanged?.Invoke(this, DriverType.Twain);

    return Task.FromResult(Result.Ok());
  }

  public async Task<Result> Save(SchickSettings schickSettings)
  {
    // The client is taken from the service provider and pointed at the new base URL before it is
    // probed.
    var modalityClient = serviceProvider.GetRequiredService<ISchickModalityClient>();
    modalityClient.SetBaseUrl(schickSettings.BaseUrl);

    var isAvailable = false;
    try
    {
      isAvailable = await modalityClient.IsServiceAvailable();
    }
    catch (Exception ex)
    {
      // A probe that throws is logged and treated like an unavailable service.
      logger.Error(ex, "Failed to check for Schick service at {BaseUrl}", schickSettings.BaseUrl);
    }

    if (!isAvailable)
    {
      // Nothing is saved and no event is raised when the service cannot be reached.
      return Result.Fail($"Could not verify Schick service at {schickSettings.BaseUrl}");
    }

    var settings = settingsRepository.GetApplicationSettings();
    settings.SchickSettings = schickSettings;

    settingsRepository.Save(settings);

    // Raised only after the record is stored, so handlers that read settings see the new values.
    SettingsChanged?.Invoke(this, DriverType.Schick);

    return Result.Ok();
  }

  public Task<Result> Save(NanoPixSettings nanoPixSettings)
  {
    var settings = settingsRepository.GetApplicationSettings();
    settings.NanoPixSettings = nanoPixSettings;

    settingsRepository.Save(settings);

    SettingsChanged?.Invoke(this, DriverType.NanoPix);

    return Task.FromResult(Result.Ok());
  }
}
