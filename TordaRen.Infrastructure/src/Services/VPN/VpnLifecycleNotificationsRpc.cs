/*
 * Receives calls from the VPN service and turns them into app state. Ping only logs and completes.
 * State reports are handed to IVpnConnectionStateService without an error. A TCP session reset is
 * passed on to the HTTP client factory. A connection error is reported, mapped to a
 * VpnConnectionError, and then applied as a Disconnected state for the last city through the same
 * UpdateState path, so subscribers get that disconnect together with the error.
 */
using TordaRen.Contract.Entities.Connection;
using TordaRen.Core.Interfaces.Diagnostics;
using TordaRen.Rpc.Contract.Entities.Connection;
using TordaRen.Core.Interfaces.VPN;
using TordaRen.Infrastructure.Http.Connections;
using TordaRen.Rpc.Contract.Enums;
using TordaRen.Rpc.Contracts.VpnLifecycle;
using Microsoft.Extensions.Logging;

namespace TordaRen.Infrastructure.Services.VPN;

/// <summary>
/// The service's route into the VPN flow: proof of life through Ping, and the
/// daemon's connection verdicts through the notifications —
/// NotifyConnectionStateChanged feeding IVpnConnectionStateService, and
/// NotifyConnectionError carrying failures such as a missing internet connection.
/// </summary>
public sealed class VpnLifecycleNotificationsRpc : IVpnLifecycleNotificationsRpc
{
    private readonly IVpnConnectionStateService _connectionStateService;
    private readonly IErrorLogReporter _errorLogReporter;
    private readonly IVpnAwareHttpClientFactory _httpClientFactory;
    private readonly ILogger<VpnLifecycleNotificationsRpc> _logger;

    public VpnLifecycleNotificationsRpc(
        IVpnConnectionStateService connectionStateService,
        IErrorLogReporter errorLogReporter,
        IVpnAwareHttpClientFactory httpClientFactory,
        ILogger<VpnLifecycleNotificationsRpc> logger)
    {
        _connectionStateService = connectionStateService;
        _errorLogReporter = errorLogReporter;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    public Task Ping()
    {
        _logger.LogDebug("Answered a ping — app is executing");
        return Task.CompletedTask;
    }

    public void NotifyConnectionStateChanged(VpnConnectionState message)
    {
        // Captured before the update so the log shows the transition; UpdateState may leave
        // CurrentState unchanged.
        var previousState = _connectionStateService.CurrentState;

        _connectionStateService.UpdateState(message, error: null);

        _logger.LogInformation(
            "Applied state {State} for {CityCode} (was {PreviousState} for {PreviousCityCode})",
            message.ConnectionStatus, message.CityCode,
            previousState.ConnectionStatus, previousState.Server?.CityCode);
    }

    public void NotifyTcpSessionsReset()
    {
        // The service reset its TCP sessions, so pooled connections the app
        // holds are dead.
        _logger.LogDebug("Service reset live TCP sessions — pooled connections are no longer usable");
        _httpClientFactory.OnTcpSessionsFlushed();
    }

    public void NotifyConnectionError(ConnectionErrorOccurred message)
    {
        var previousState = _connectionStateService.CurrentState;

        _logger.LogWarning(
            "VPN connection error for city {CityCode}: {Reason} (app was {PreviousState})",
            message.LastConnectionCityCode, message.InnerError, previousState.ConnectionStatus);

        _errorLogReporter.Report("connection_failed", new Dictionary<string, object?>
        {
            ["message"] = message.Error,
            ["error"] = message.InnerError
        });

        // NoInternet is chosen only when Error equals VpnError.NoInternet; any other error becomes
        // ConnectionFailed carrying the inner error text.
        VpnConnectionError error = message.Error == VpnError.NoInternet
            ? new VpnConnectionError.NoInternet()
            : new VpnConnectionError.ConnectionFailed(message.InnerError);

        // If the city resolves to no server, this becomes a serverless Disconnected. The state
        // service always adopts that and then ignores later daemon Connecting reports until a new
        // connect begins.
        var vpnConnectionState = new VpnConnectionState(
            message.LastConnectionCityCode,
            VpnConnectionStatus.Disconnected);

        // The error travels only in the published message; it is not stored in CurrentState.
        _connectionStateService.UpdateState(vpnConnectionState, error);
    }
}
