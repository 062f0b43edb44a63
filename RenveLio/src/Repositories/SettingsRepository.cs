/*
 * Keeps application settings as one document in a LiteDB collection. Reads return the first stored
 * document, or a fresh default that is not stored until Save upserts it.
 */
using RenveLio.Entities;
using LiteDB;

namespace RenveLio.Repositories;

public class SettingsRepository(LiteDatabase liteDatabase) : ISettingsRepository
{
  private readonly ILiteCollection<ApplicationSettings> _settingsCollection = liteDatabase.GetCollection<ApplicationSettings>();

  public ApplicationSettings GetApplicationSettings()
  {
    var results = _settingsCollection.FindAll();
    return results.FirstOrDefault() ?? new ApplicationSettings();
  }

  public void Save(ApplicationSettings applicationSettings)
  {
    _settingsCollection.Upsert(applicationSettings);
  }
}
