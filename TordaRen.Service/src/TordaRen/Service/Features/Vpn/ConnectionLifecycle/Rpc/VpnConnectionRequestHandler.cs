/*
 * Serves the app's VPN connection requests by forwarding each one to the connection service and
 * turning any exception into an error notification to the app, so the exception never reaches the
 * caller. Connect first records the requested server's address under the city code. Methods with a
 * result report false or null on failure, and the others just return. Each error carries the
 * unknown-error code, the last connected city and the exception message.
 */
using System.Net;
using TordaRen.Common.Extensions;
using TordaRen.Rpc.Contract.Entities.Connection;
using TordaRen.Rpc.Contract.Enums;
using TordaRen.Service.Features.Vpn.Abstractions;
using TordaRen.Service.Features.Vpn.ServerManagement;
using Microsoft.Extensions.Logging;

namespace TordaRen.Service.Features.Vpn.ConnectionLifecycle.Rpc;

public sealed class VpnConnectionRequestHandler(
    IVpnConnectionRpcClient vpnConnectionRpcClient,
    IVpnConnectionService vpnConnectionService,
    IVpnConnectionsServerIpStore vpnConnectionsServerIpStore,
    ILogger<VpnConnectionRequestHandler> logger) : IVpnConnectionRequestHandler
{
    public async Task<bool> Connect(ConnectionRequest<VpnCredentials> request, CancellationToken cancellationToken)
    {
        try
        {
            var server = request.Credentials.Servers;
            // Only the first listed server is recorded, and only when its Ip text parses as an
            // address. A null or empty list, or a host name, leaves the store unchanged, and the
            // connect still goes ahead.
            if (server is { Length: > 0 } && IPAddress.TryParse(server[0].Ip, out var ip))
                vpnConnectionsServerIpStore.StoreConnectionServerIp(request.CityCode, ip);

            var result = await vpnConnectionService.Connect(request, cancellationToken);
            return result;
        }
        catch (Exception ex)
        {
            // The error is published without being awaited, so a slow or absent app cannot delay
            // the false result returned here.
            var message = new ConnectionErrorOccurred(VpnError.UnknownVpnError, vpnConnectionService.LastConnectionCityCode, ex.Message);
            vpnConnectionRpcClient.PublishError(message).SafeIgnore(logger, LogLevel.Error);
            return false;
        }
    }

    public async Task Pause(TimeSpan duration, CancellationToken cancellationToken)
    {
        try
        {
            await vpnConnectionService.Pause(duration, cancellationToken);
        }
        catch (Exception e)
        {
            var message = new ConnectionErrorOccurred(VpnError.UnknownVpnError, vpnConnectionService.LastConnectionCityCode, e.Message);
            vpnConnectionRpcClient.PublishError(message).SafeIgnore(logger, LogLevel.Error);
        }
    }

    public async Task<bool> Resume(CancellationToken cancellationToken)
    {
        try
        {
            var result = await vpnConnectionService.Resume(cancellationToken);
            return result;
        }
        catch (Exception ex)
        {
            var message = new ConnectionErrorOccurred(VpnError.UnknownVpnError, vpnConnectionService.LastConnectionCityCode, ex.Message);
            vpnConnectionRpcClient.PublishError(message).SafeIgnore(logger, LogLevel.Error);
            return false;
        }
    }

    public async Task Disconnect()
    {
        // Logged before the call, so the city named is the one about to be disconnected.
        logger.LogInformation("Initiating disconnection process for city: {CityCode} from the UI", vpnConnectionService.LastConnectionCityCode);

        try
        {
            await vpnConnectionService.Disconnect();
        }
        catch (Exception e)
        {
            var message = new ConnectionErrorOccurred(VpnError.UnknownVpnError, vpnConnectionService.LastConnectionCityCode, e.Message);
            vpnConnectionRpcClient.PublishError(message).SafeIgnore(logger, LogLevel.Error);
        }
    }

    public async Task TearDownTunnel()
    {
        try
        {
            await vpnConnectionService.TearDownTunnel();
        }
        catch (Exception e)
        {
            var message = new ConnectionErrorOccurred(VpnError.UnknownVpnError, vpnConnectionService.LastConnectionCityCode, e.Message);
            vpnConnectionRpcClient.PublishError(message).SafeIgnore(logger, LogLevel.Error);
        }
    }

    /// <summary>
    /// Null comes back both when the service reports no connection and when reading it throws, so
    /// callers cannot tell the two apart from the return value.
    /// </summary>
    public VpnConnectionState? GetCurrentConnection()
    {
        try
        {
            return vpnConnectionService.GetCurrentConnection();
        }
        catch (Exception e)
        {
            var message = new ConnectionErrorOccurred(VpnError.UnknownVpnError, vpnConnectionService.LastConnectionCityCode, e.Message);
            vpnConnectionRpcClient.PublishError(message).SafeIgnore(logger, LogLevel.Error);
        }

        return null;
    }
}
