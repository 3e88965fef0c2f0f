/*
 * Keeps the favorite server city codes in app settings, lets callers check a code or flip its
 * favorite state, and announces each flip on a background thread.
 */
using TordaRen.Contract.Messages;
using TordaRen.Core.Extensions;
using TordaRen.Core.Interfaces.Settings;
using TordaRen.Core.Interfaces.VPN;
using CommunityToolkit.Mvvm.Messaging;

namespace TordaRen.Infrastructure.Services.VPN;

public sealed class FavoriteServersService(IAppSettings appSettings, IMessenger messenger) : IFavoriteServersService
{
    public bool IsServerFavorite(string serverCityCode)
    {
        return appSettings.FavoriteServers.Contains(serverCityCode);
    }

    public void ToggleServerFavoriteStatus(string serverCityCode)
    {
        bool wasFavorite = appSettings.FavoriteServers.Contains(serverCityCode);

        if(wasFavorite)
        {
            // The collection returned by Remove or Add is assigned back, so the change is stored
            // through the settings property setter.
            appSettings.FavoriteServers = appSettings.FavoriteServers.Remove(serverCityCode);
        }
        else
        {
            appSettings.FavoriteServers = appSettings.FavoriteServers.Add(serverCityCode);
        }

        // The message carries the new state, which is the inverse of wasFavorite.
        messenger.SendOnBackgroundThread(new VpnServerFavoriteStatusChangedMessage(serverCityCode, !wasFavorite));
    }
}
