/*
 * Restores a VPN connection to a remembered city once a subscription is confirmed. On the first
 * subscription status message it receives, it stops listening. If a city is stored and the message
 * reports a subscription, it clears the stored city, looks up a public server in that city and
 * asks the connection manager to connect to the city.
 */
using TordaRen.Common.Extensions;
using TordaRen.Contract.Entities.Connection;
using TordaRen.Contract.Messages;
using TordaRen.Core.Interfaces.Settings;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;

namespace TordaRen.Core.Interfaces.VPN;

public sealed class VpnConnectionRestorer(
    IVpnServerProvider vpnServerProvider,
    IAppSettings appSettings,
    IVpnConnectionManager vpnConnectionManager,
    IMessenger messenger,
    ILogger<VpnConnectionRestorer> logger
) : IRecipient<SubscriptionStatusChangedMessage>
{
    public void Receive(SubscriptionStatusChangedMessage message)
    {
        // Unregistering first makes this one-shot: later messages are ignored even if the first
        // one reported no subscription.
        messenger.UnregisterAll(this);
        if (appSettings.VpnServerCityToReconnectTo is not null && message.HasSubscription)
        {
            Restore().SafeIgnore(logger);
        }
    }

    private async Task Restore()
    {
        var cityToReconnectTo = appSettings.VpnServerCityToReconnectTo!;
        // Cleared before the lookup and connect, so a missing server or a failed connect is not
        // retried later.
        appSettings.VpnServerCityToReconnectTo = null;
        
        // Only the public server list is searched, matching on city code; the connect request then
        // names the city, not this server.
        var serverToReconnectTo = vpnServerProvider.PublicServers
            .FirstOrDefault(s => s.ConnectionCountry.CityCode == cityToReconnectTo);

        if (serverToReconnectTo is null)
        {
            logger.LogWarning("Unable to find server {CityCode} to reconnect to", cityToReconnectTo);
            return;
        }
        
        logger.LogInformation("Restoring VPN connection to {CityCode}", cityToReconnectTo);
        await vpnConnectionManager.Connect(new ConnectParameters.City(cityToReconnectTo));
    }
}
