/*
 * Contract for finding, listing and installing releases through Velopack; assets default to the
 * "win" channel.
 */
using Velopack;

namespace ValsaTra.Services;

public interface IAppUpgradeService
{
    string GetUpdateUrl();

    Task<IEnumerable<VelopackAsset>> GetAllAssets(string channel = "win");
    
    Task InstallVersion(VelopackAsset asset);
}
