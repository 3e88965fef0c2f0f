/*
 * Decides whether to start a VPN connection automatically and, if so, asks the connection manager
 * to connect. Three triggers run the check: a change to the auto-connect setting, a service status
 * of Running or StartPending, and a subscription message that turns the subscription on after it
 * was off. The check connects only when there is an active subscription, no pending city
 * reconnect, auto-connect is on and no server is connected. It then connects to the fastest
 * server, or to the first public server matching the stored country or city code, using the shared
 * cancellation token.
 */
using Microsoft.Extensions.Logging;
using TordaRen.Common.Enums;
using TordaRen.Contract.Enums;
using TordaRen.Contract.Messages;
using TordaRen.Core.Entities.AppSettings;
using TordaRen.Core.Interfaces;
using TordaRen.Core.Interfaces.Connections;
using TordaRen.Core.Interfaces.VPN;
using TordaRen.VPN.Contract.Entities;
using TordaRen.VPN.Contract.Enums;
using System.Diagnostics;
using System.Linq;
using CommunityToolkit.Mvvm.Messaging;
using TordaRen.Core.Extensions;
using TordaRen.Common.Extensions;

namespace TordaRen.Infrastructure.Services.Connections;

/// <summary>
/// Service to check if auto connect is needed and to connect to vpn server
/// </summary>
public sealed class AutoConnect : IAutoConnect, ISettingsChangeAware,
    IRecipient<ServiceRunningStatusMessage>, IRecipient<SubscriptionStatusChangedMessage>
{
    private readonly IVpnServerProvider _vpnServerProvider;
    private readonly IAppSettings _appSettings;
    private readonly ICancellationService _cancellationService;
    private readonly IVpnConnectionManager _vpnConnectionManager;
    private readonly ILogger<AutoConnect> _logger;

    /// <summary>
    /// Last subscription state seen in a message. It starts false, so the first message that
    /// reports a subscription counts as an activation.
    /// </summary>
    private bool _hadSubscriptionPreviously;

    /// <summary>
    /// Public ctor
    /// </summary>
    /// <param name="vpnServerProvider"><see cref="IVpnServerProvider"/></param>
    /// <param name="appSettings"><see cref="IAppSettings"/></param>
    /// <param name="cancellationService"><see cref="ICancellationService"/></param>
    /// <param name="vpnConnectionManager"><see cref="IVpnConnectionManager"/></param>
    /// <param name="logger"><see cref="ILogger"/></param>
    public AutoConnect(IVpnServerProvider vpnServerProvider,
        IAppSettings appSettings,
        ICancellationService cancellationService,
        IVpnConnectionManager vpnConnectionManager,
        ILogger<AutoConnect> logger)
    {
        _vpnServerProvider = vpnServerProvider;
        _appSettings = appSettings;
        _cancellationService = cancellationService;
        _vpnConnectionManager = vpnConnectionManager;
        _logger = logger;
    }

    /// <inheritdoc />
    public void OnAppSettingsChanged(SettingsChangedEventArgs e)
    {
        if (e.PropertyName == nameof(IAppSettings.UseAutoConnect))
        {
            CheckForAutoConnect();
        }
    }

    public void Receive(ServiceRunningStatusMessage message)
    {
        // StartPending counts as running so the check can begin while the service is still
        // starting; every other status does nothing.
        var isRunningState = message.Status switch
        {
            ServiceStatus.Running or ServiceStatus.StartPending => true,
            _ => false
        };

        if (isRunningState)
        {
            // Receive is synchronous, so the check's task is handed to SafeIgnore with the logger
            // instead of being awaited.
            CheckForAutoConnect().SafeIgnore(_logger);
        }
    }

    public void Receive(SubscriptionStatusChangedMessage message)
    {
        var currentSubscriptionState = message.HasSubscription;
        // Edge detection. false→true gives true; true→true gives false, so repeated subscribed
        // messages do not reconnect. true→false resets the field, so a later renewal triggers
        // again.
        var subscriptionActivated = !_hadSubscriptionPreviously && currentSubscriptionState;
        _hadSubscriptionPreviously = currentSubscriptionState;

        // user just got subscription
        if (subscriptionActivated)
        {
            CheckForAutoConnect().SafeIgnore(_logger);
        }
    }

    /// <inheritdoc />
    public async Task CheckForAutoConnect()
    {
        // no subscription
        if (!_appSettings.HasActiveSubscription)
        {
            return;
        }

        // cannot connect, was reconnecting to city before app close
        if (_appSettings.VpnServerCityToReconnectTo is not null)
        {
            return;
        }

        // auto connect disabled
        if (!_appSettings.UseAutoConnect)
        {
            return;
        }

        // already connected
        if (await _vpnConnectionManager.GetConnectedVpnServer() != null)
        {
            return;
        }

        var connectionType = _appSettings.AutoConnectConnectionType;
        switch (connectionType)
        {
            case AutoConnectConnectionType.Fastest:
            {
                // Default ConnectParameters carry no country or city. The cancellation service
                // token lets CancelAndReset abort this connect.
                await _vpnConnectionManager.Connect(new ConnectParameters(), _cancellationService.Token);
                break;
            }

            case AutoConnectConnectionType.SpecificCountry or AutoConnectConnectionType.SpecificCity:
            {
                // One lambda serves both cases: CustomAutoConnectIdentifier is compared with
                // CountryCode when toCountry is true, otherwise with CityCode. For example,
                // SpecificCity compares it with each server's CityCode.
                var toCountry = connectionType == AutoConnectConnectionType.SpecificCountry;
                var server = _vpnServerProvider.GetPublicServers().FirstOrDefault(x =>
                    toCountry
                        ? x.ConnectionCountry.CountryCode == _appSettings.CustomAutoConnectIdentifier
                        : x.ConnectionCountry.CityCode == _appSettings.CustomAutoConnectIdentifier);

                // No public server matches the stored code, or the list is empty, so auto-connect
                // ends without connecting or reporting anything.
                if (server is null)
                {
                    break;
                }

                // The code passed is the matched server's, which equals the stored identifier; the
                // caller type follows toCountry.
                await _vpnConnectionManager.Connect(
                    new ConnectParameters(toCountry
                            ? CallerConnectType.Country
                            : CallerConnectType.City,
                        toCountry
                            ? server.ConnectionCountry.CountryCode
                            : server.ConnectionCountry.CityCode),
                    _cancellationService.Token);

                break;
            }

            default:
                // Any AutoConnectConnectionType other than the three handled values lands here and
                // faults the returned task.
                throw new UnreachableException();
        }
    }
}
