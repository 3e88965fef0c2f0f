using TordaRen.Contract.Entities.Authentication;
using TordaRen.Core.Interfaces.Diagnostics;
using TordaRen.Core.Interfaces.Resiliency;
using TordaRen.Rpc.Contract.Entities.Connection;
using TordaRen.Rpc.Contract.Enums;
using TordaRen.Rpc.Contracts;
using Microsoft.Extensions.Logging;

namespace TordaRen.Infrastructure.Services.VPN.Behaviors;

/// <summary>
/// Per-ASA connect loop for one city's credentials: tries each ASA in the given order
/// with a 5s connect budget. Stops at the first Connected, descends on any other
/// outcome (timeout or failed connect).
/// Does NOT touch retry policy, reboot flow, or LastSuccessConnectionService — callers do that.
/// </summary>
public sealed class AsaEndpointWalker(
    IRpcContractController rpcContractController,
    IErrorLogReporter errorLogReporter,
    ILogger<AsaEndpointWalker> logger)
{
    /// <summary>Time budget for the connect handshake per ASA.</summary>
    private static readonly TimeSpan AsaConnectionTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Walks the ASA endpoints in the credentials.Servers list in the supplied order.
    /// Returns true at the first ASA for which the RPC connect succeeds; returns false if every
    /// endpoint failed (timeout or unsuccessful connect).
    /// Cancellation (the user hitting cancel) propagates the OperationCanceledException.
    /// </summary>
    public async Task<bool> WalkAsync(ServerCredentials credentials, CancellationToken ct)
    {
        // ConfigureAwait(false): the walk does not need the caller's context, and cancellation
        // surfaces as OperationCanceledException.
        return await TryConnectViaAsaEndpoints(credentials, ct).ConfigureAwait(false);
    }

    private async Task<bool> TryConnectViaAsaEndpoints(ServerCredentials credentials, CancellationToken ct)
    {
        // credentials.Servers arrive already in the chosen order; the walker iterates the array as-is.
        var endpoints = credentials.Servers ?? Array.Empty<AsaInfo>();
        Log("as_walk_started", new Dictionary<string, object>
        {
            ["city_code"] = credentials.CityCode,
            ["servers_total"] = endpoints.Length,
            ["servers"] = endpoints.Select(e => e.Ip).ToArray()
        });

        // Endpoints are tried strictly one after another; with an empty or null list the loop
        // never runs and the walk returns false.
        for (var i = 0; i < endpoints.Length; i++)
        {
            // Checked before each attempt so a user cancel stops the walk between endpoints, not
            // only inside a connect.
            ct.ThrowIfCancellationRequested();
            if (await TryConnectToEndpoint(credentials, endpoints, i, ct).ConfigureAwait(false))
                return true;
        }

        return false;
    }

    /// <summary>
    /// One iteration of the ASA walk. Each attempt gets its own AsaConnectionTimeout
    /// budget linked to the caller's token. A ServiceUnavailableException is not treated
    /// as a timeout and propagates to the caller unchanged.
    /// </summary>
    private async Task<bool> TryConnectToEndpoint(ServerCredentials credentials, AsaInfo[] endpoints, int index,
        CancellationToken ct)
    {
        var endpoint = endpoints[index];

        var connectionRequest = new ConnectionRequest<VpnCredentials>
        {
            CityCode = credentials.CityCode,
            Credentials = new VpnCredentials
            {
                UserName = credentials.UserName,
                Password = credentials.Password,
                Servers = new[] { endpoint }
            }
        };

        logger.LogInformation("Trying ASA {Index}/{Total}: {Ip}", index + 1, endpoints.Length, endpoint.Ip);
        Log("as_try", new Dictionary<string, object>
        {
            ["server_index"] = index,
            ["server_total"] = endpoints.Length,
            ["ip"] = endpoint.Ip,
            ["domain"] = endpoint.Domain
        });

        LogTunnelStatus(endpoint.Ip, VpnConnectionStatus.Connecting);

        bool connectionResult;
        // The linked source cancels on either user cancel or the 5s budget; disposing it per
        // attempt keeps timers from piling up across endpoints.
        using (var serverCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            serverCts.CancelAfter(AsaConnectionTimeout);
            try
            {
                connectionResult = await rpcContractController.Connect(connectionRequest, serverCts.Token)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException ex) when (ex is not ServiceUnavailableException && !ct.IsCancellationRequested)
            {
                logger.LogWarning("ASA {Index}/{Total} timed out: {Ip}", index + 1, endpoints.Length, endpoint.Ip);
                // Status goes back to Defined after a failed endpoint, so the tunnel_status trail
                // shows that endpoint ended before the next starts.
                LogTunnelStatus(endpoint.Ip, VpnConnectionStatus.Defined);
                Log("as_timeout", new Dictionary<string, object>
                {
                    ["server_index"] = index,
                    ["server_total"] = endpoints.Length,
                    ["ip"] = endpoint.Ip
                });
                return false;
            }
        }

        if (connectionResult)
        {
            LogTunnelStatus(endpoint.Ip, VpnConnectionStatus.Connected);
            Log("as_connected", new Dictionary<string, object>
            {
                ["server_index"] = index,
                ["ip"] = endpoint.Ip
            });
            return true;
        }

        logger.LogWarning("ASA {Index}/{Total} failed: {Ip}", index + 1, endpoints.Length, endpoint.Ip);
        LogTunnelStatus(endpoint.Ip, VpnConnectionStatus.Defined);
        Log("as_unreachable", new Dictionary<string, object>
        {
            ["server_index"] = index,
            ["server_total"] = endpoints.Length,
            ["ip"] = endpoint.Ip,
            ["next"] = index + 1 < endpoints.Length ? endpoints[index + 1].Ip : null
        });
        return false;
    }

    private void Log(string eventName, Dictionary<string, object> fields)
    {
        errorLogReporter.Log(eventName, fields);
    }

    private void LogTunnelStatus(string ip, VpnConnectionStatus status)
    {
        Log("tunnel_status", new Dictionary<string, object> { ["ip"] = ip, ["status"] = status.ToString() });
    }

}
