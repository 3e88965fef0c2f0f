/*
 * Runs as a connect-pipeline step that publishes a getting-credentials state, fetches server
 * credentials and hands them to the endpoint walker, returning its own success result without
 * invoking next. The fetch makes up to two attempts, each bounded by a linked 5-second deadline
 * that also covers waiting for the network. The context picks the service call: reconnect, switch
 * or connect. When the credentials or the walk fail, a first-time run sets IsReconnect on the
 * context and throws, and a context already marked for reconnect just throws.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using TordaRen.Contract.Entities.Connection;
using TordaRen.Core.Interfaces.Diagnostics;
using TordaRen.Contract.Entities.Authentication;
using TordaRen.Common.Network;
using TordaRen.Contract.Request;
using TordaRen.Core.Interfaces.Http;
using TordaRen.Core.Interfaces.VPN;
using TordaRen.Core.Interfaces.VPN.Exceptions;
using TordaRen.Core.Interfaces.VPN.Handlers;
using Microsoft.Extensions.Logging;

namespace TordaRen.Infrastructure.Services.VPN.Behaviors;

/// <summary>
/// Obtains ASA credentials and walks the endpoint list before the tunnel settles.
/// If the walk exhausts, marks the context for reconnect and throws so the reconnect flow can fetch new credentials.
/// </summary>
public sealed class VpnAsaFailoverBehavior(
    IWebVpnSessionService webApiService,
    AsaEndpointWalker endpointWalker,
    IVpnConnectionStateService vpnConnectionStateService,
    IErrorLogReporter errorLogReporter,
    IVpnPhaseContext phaseContext,
    ILogger<VpnAsaFailoverBehavior> logger)
    : IVpnConnectionBehavior
{
    /// <summary>
    /// Caps a single ASA credentials fetch.
    /// </summary>
    private static readonly TimeSpan AsaCredentialsTimeout = TimeSpan.FromSeconds(5);

    public async Task<VpnConnectPipelineResult> Execute(VpnConnectionContext context,
        Func<CancellationToken, Task<VpnConnectPipelineResult>> next, CancellationToken ct)
    {
        // The phase scope is disposed on every exit, including both throws below.
        using var _ = phaseContext.BeginPhase("as_walk");

        // Published before the credential fetch so the UI shows getting credentials while the up to
        // two 5-second attempts run.
        vpnConnectionStateService.UpdateState(
            connectionStatus: Rpc.Contract.Enums.VpnConnectionStatus.GettingCredentials,
            vpnServer: null,
            connectParameters: context.ConnectParameters);

        var request = BuildConnectRequest(context.ConnectParameters);
        // With a known active gateway, every service call is pinned to it; null leaves gateway
        // choice to the service.
        string[]? apiGateways = context.ActiveServerGateway is not null ? [context.ActiveServerGateway] : null;
        // Null here means both attempts hit their own deadline; outer cancellation and other
        // errors propagate instead.
        var credentials = await GetCredentials(context, request, apiGateways, ct);

        if (credentials is not null)
        {
            // The reporter receives the credentials before the walk, so failures during the walk
            // carry them.
            errorLogReporter.SetCredentials(credentials.UserName, credentials.Password);

            // A false result from the walk falls through to the failure handling below.
            if (await endpointWalker.WalkAsync(credentials, ct))
                return new VpnConnectPipelineResult.SuccessVpnConnectPipelineResult(context);
        }

        // A reconnect gets no second fallback.
        if (context.IsReconnect)
            throw new AsaFailoverExhaustedException("ASA failover failed on reconnect");

        // CityCode logs as null when no credentials were obtained.
        logger.LogWarning("ASA failover exhausted for city {CityCode}, falling back to reconnect", credentials?.CityCode);

        // Because FetchCredentials checks IsReconnect before the context type, a retried run with
        // this context calls Reconnect even if it is a Switch context.
        context.IsReconnect = true;
        throw new AsaFailoverExhaustedException("ASA failover failed including reconnect");
    }

    /// <summary>
    /// Fetches ASA credentials under a short per-attempt deadline and retries once. Outer cancellation
    /// (user abandon) is not retried. When credentials can't be obtained at all, the caller marks the
    /// failover exhausted and runs a fresh reconnect instead of blocking on a stalled initial connect.
    /// </summary>
    private async Task<ServerCredentials?> GetCredentials(VpnConnectionContext context, ConnectInfoRequest request,
        string[]? apiGateways, CancellationToken ct)
    {
        // The filter swallows only per-attempt timeouts. If ct itself is cancelled, the exception
        // escapes on the first attempt.
        for (var attempt = 1; attempt <= 2; attempt++)
        {
            try
            {
                return await FetchCredentials(context, request, apiGateways, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // The warning is logged only after attempt 1. Attempt 2 timing out simply ends the
                // loop.
                if (attempt < 2)
                    logger.LogWarning("ASA credentials fetch timed out, retrying once");
            }
        }

        return null;
    }

    private async Task<ServerCredentials?> FetchCredentials(VpnConnectionContext context,
        ConnectInfoRequest request, string[]? apiGateways, CancellationToken ct)
    {
        // Linking lets either the caller's token or the 5-second timer cancel the attempt.
        using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        attemptCts.CancelAfter(AsaCredentialsTimeout);

        // Arm order matters. IsReconnect wins over the Switch type, and any other context gets a
        // plain connect.
        var (operation, fetch) = context switch
        {
            { IsReconnect: true } => ("reconnect", (Func<Task<ServerCredentials>>)(() => webApiService.Reconnect(request, apiGateways, attemptCts.Token))),
            VpnConnectionContext.Switch switchContext => ("switch", () => webApiService.Switch(ToSwitchRequest(request, switchContext), apiGateways, attemptCts.Token)),
            _ => ("connect", () => webApiService.GetConnectInfo(request, apiGateways, attemptCts.Token)),
        };

        try
        {
            // Time spent waiting for connectivity counts against the same 5-second budget.
            await InternetConnectivityChecker.WaitForNetworkAsync(attemptCts.Token);

            var credentials = await fetch().ConfigureAwait(false);

            // A null Servers array is logged as zero endpoints.
            logger.LogInformation("ASA failover ({Operation}): {Count} endpoint(s) for city {CityCode}",
                operation, (credentials.Servers ?? []).Length, credentials.CityCode);

            return credentials;
        }
        catch (OperationCanceledException) when (attemptCts.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            // This logs only when the attempt's own deadline fired, not on user cancellation.
            logger.LogWarning("ASA credentials ({Operation}) timed out after {Timeout}", operation, AsaCredentialsTimeout);
            // Rethrown so GetCredentials decides whether to retry.
            throw;
        }
    }

    private static SwitchInfoRequest ToSwitchRequest(ConnectInfoRequest request, VpnConnectionContext.Switch context)
        => new(request.CityCode, request.CountryCode, context.FromCityCode, context.FromCountryCode);

    /// <summary>
    /// Any ConnectParameters subtype other than these three throws UnreachableException.
    /// </summary>
    private static ConnectInfoRequest BuildConnectRequest(ConnectParameters connectParameters) => connectParameters switch
    {
        ConnectParameters.Smart => new ConnectInfoRequest(null, null),
        ConnectParameters.City city => new ConnectInfoRequest(city.CityCode, null),
        ConnectParameters.Country country => new ConnectInfoRequest(null, country.CountryCode),
        _ => throw new UnreachableException()
    };
}
