/*
 * Starts at most one automatic VPN connection per session. It can be triggered by app startup, by
 * the first message reporting a subscription, or by the service reporting ready. Every trigger
 * funnels into TryAutoConnect, which runs under one async lock and checks, in order: already
 * attempted, active subscription, pending post-update reconnect, the auto-connect setting, service
 * readiness, and an existing connection. Only when all pass does it set the attempted flag, build
 * connect parameters from the configured mode, and pass them to the connection manager flagged as
 * an auto-connect. Skips that return before the flag is set leave later triggers free to try
 * again.
 */
using TordaRen.Common.Concurrency;
using TordaRen.Common.Enums;
using TordaRen.Common.Extensions;
using TordaRen.Contract.Entities.Connection;
using TordaRen.Contract.Messages;
using TordaRen.Core.Interfaces.Resiliency;
using TordaRen.Core.Interfaces.Settings;
using TordaRen.Core.Interfaces.State;
using TordaRen.Core.Interfaces.VPN;
using TordaRen.Lifecycle.Events;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
namespace TordaRen.Infrastructure.Services.Connections;

public sealed partial class AutoConnect(
    IVpnServerProvider vpnServerProvider,
    IAppSettings appSettings,
    IVolatileStateHolder volatileStateHolder,
    IVpnConnectionManager vpnConnectionManager,
    IServiceHealthChecker serviceHealthChecker,
    ILogger<AutoConnect> logger
    ) : 
    IAfterStartup, 
    IRecipient<SubscriptionStatusChangedMessage>,
    IRecipient<ServiceRunningStatusMessage>
{
    /// <summary>
    /// Serializes TryAutoConnect so two triggers arriving together cannot both pass the attempted
    /// check before either one sets the flag.
    /// </summary>
    private readonly AsyncLock _connectGate = new AsyncLock();

    public Task OnAfterStartup()
    {
        // The startup trigger fires once; its flag is tested and set outside the gate, and
        // TryAutoConnect still guards against a repeat attempt.
        if (_autoConnectState.HasFlag(AutoConnectState.StartUpped))
            return Task.CompletedTask;

        _autoConnectState |= AutoConnectState.StartUpped;
        logger.LogInformation("Autoconnect attempt triggered by app startup");

        return TryAutoConnect();
    }

    public void Receive(SubscriptionStatusChangedMessage message)
    {
        if (!message.HasSubscription)
            return;

        if (_autoConnectState.HasFlag(AutoConnectState.Received))
            return;

        _autoConnectState |= AutoConnectState.Received;
        logger.LogInformation("Autoconnect attempt triggered by subscription status change");

        // Not awaited because the message handler is synchronous; the task goes to SafeIgnore with
        // the logger and Error level instead.
        TryAutoConnect().SafeIgnore(logger, LogLevel.Error);
    }

    public void Receive(ServiceRunningStatusMessage message)
    {
        if (!message.IsServiceReady)
            return;

        logger.LogInformation("Autoconnect attempt triggered by service becoming ready");

        // Unlike the other triggers this one has no one-shot flag, so each ready notification
        // retries; this is how an attempt deferred at the readiness check gets resumed.
        TryAutoConnect().SafeIgnore(logger, LogLevel.Error);
    }

    private async Task TryAutoConnect()
    {
        using var @_ = await _connectGate.LockAsync();

        if (_autoConnectState.HasFlag(AutoConnectState.AutoConnectAttempted))
        {
            logger.LogInformation("Skipping autoconnect: already attempted this session");
            return;
        }

        if (!volatileStateHolder.HasActiveSubscription)
        {
            logger.LogInformation("Skipping autoconnect: no active subscription");
            return;
        }

        if (appSettings.VpnServerCityToReconnectTo is not null)
        {
            logger.LogInformation("Skipping autoconnect: a post-update reconnect to {City} is pending", appSettings.VpnServerCityToReconnectTo);
            return;
        }

        if (!appSettings.UseAutoConnect)
        {
            logger.LogInformation("Skipping autoconnect: auto-connect is disabled in settings");
            return;
        }

        if (!serviceHealthChecker.IsServiceReady)
        {
            logger.LogInformation("Deferring autoconnect: waiting for service to become ready");
            return;
        }

        var connected = await vpnConnectionManager.GetConnectedVpnServer();
        if (connected is not null)
        {
            logger.LogInformation("Skipping autoconnect: already connected to {City}", connected.CityCode);
            return;
        }

        // Set before building parameters, so an unmatched custom identifier, an unexpected mode
        // that throws, or a failed connect still counts as the session's one attempt.
        _autoConnectState |= AutoConnectState.AutoConnectAttempted;

        var mode = appSettings.AutoConnectConnectionType;
        logger.LogInformation("Attempting autoconnect, mode: {ConnectionType}", mode);

        ConnectParameters? connectParameters = mode switch
        {
            AutoConnectConnectionType.ToFastestServer => new ConnectParameters.Smart(),
            // Named server: a country (mode 1) or a specific city (mode 2).
            AutoConnectConnectionType.ToCountry or AutoConnectConnectionType.ToCity
                => ResolveCustomServer(toCountry: mode == AutoConnectConnectionType.ToCountry),
            _ => throw new UnreachableException()
        };

        if (connectParameters is null)
            return;

        await ConnectAsAutoConnect(connectParameters);
    }

    /// Resolves the user-configured <see cref="IAppSettings.CustomAutoConnectIdentifier"/> (a country or
    /// city code) against the available servers and builds the matching connect parameters. Returns null
    /// when no server matches the identifier.
    private ConnectParameters? ResolveCustomServer(bool toCountry)
    {
        // Only the first match matters. For a country, the parameters carry the code rather than
        // the chosen server, so three servers sharing that code still yield one Country request.
        var server = vpnServerProvider.PublicServers.FirstOrDefault(x =>
            toCountry ? x.ConnectionCountry.CountryCode == appSettings.CustomAutoConnectIdentifier : x.CityCode == appSettings.CustomAutoConnectIdentifier);

        if (server is null)
        {
            logger.LogWarning("Aborting autoconnect: no server found for identifier {Identifier}", appSettings.CustomAutoConnectIdentifier);
            return null;
        }

        return toCountry
            ? new ConnectParameters.Country(server.ConnectionCountry.CountryCode)
            : new ConnectParameters.City(server.CityCode);
    }

    private async Task ConnectAsAutoConnect(ConnectParameters connectParameters)
    {
        // IsAutoConnect labels the context as coming from this service rather than from a user
        // action.
        await vpnConnectionManager.Connect(new VpnConnectionContext(connectParameters)
        {
            IsAutoConnect = true
        });
    }
}
