/*
 * Checks and toggles a server's favorite status by its city code.
 */
namespace TordaRen.Core.Interfaces.VPN;

public interface IFavoriteServersService
{
    bool IsServerFavorite(string serverCityCode);
    void ToggleServerFavoriteStatus(string serverCityCode);
}
