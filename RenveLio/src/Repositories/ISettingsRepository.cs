/*
 * Reads and persists application settings as one ApplicationSettings entity.
 */
using RenveLio.Entities;

namespace RenveLio.Repositories;

public interface ISettingsRepository
{
    ApplicationSettings GetApplicationSettings();
    void Save(ApplicationSettings applicationSettings);
}
