/*
 * Subscribes in its constructor to connection-state and connection-error events from the event
 * target, and forwards both to the connection state service. A state change passes through with
 * false. An error becomes a Disconnected state change for the last connection entry name, passed
 * with true. Events arrive only after an instance has been constructed.
 */
using Microsoft.Extensions.Logging;
using TordaRen.Core.Interfaces.VPN;
using TordaRen.Rpc.Contract.Enums;
using TordaRen.Rpc.Contract.PipeSub;
using TordaRen.VPN.Contract.Notifications;

namespace TordaRen.Infrastructure.Services.VPN;

/// <summary>
///     Handles callbacks from service.
///     Service calls any of those callbacks when something changes and client needs to be updated.
/// </summary>
public class VpnServiceCallbackGrpc
{
    private readonly ILogger<VpnServiceCallbackGrpc> _logger;
    private readonly IVpnConnectionStateService _connectionStateService;

    public VpnServiceCallbackGrpc(
        ILogger<VpnServiceCallbackGrpc> logger,
        IEventTarget events,
        IVpnConnectionStateService connectionStateService)
    {
        _logger = logger;
        _connectionStateService = connectionStateService;

        events.Subscribe<ConnectionStateChanged>(OnConnectionStateChanged);
        events.Subscribe<ConnectionErrorOccurred>(OnConnectionErrorOccurred);
    }

    public async Task OnConnectionStateChanged(ConnectionStateChanged e)
    {
        _logger.LogInformation("Received VpnStateChanged callback.");

        await _connectionStateService.UpdateState(e, false);
    }

    public async Task OnConnectionErrorOccurred(ConnectionErrorOccurred e)
    {
        _logger.LogInformation("Received VpnErrorOccurred callback.");

        // The error event carries no status, so a Disconnected state change is built from it. Only
        // EntryName and Status are set; other members keep their defaults.
        var errorEvent = new ConnectionStateChanged
        {
            EntryName = e.LastConnectionEntryName,
            Status = TordaRen.VPN.Contract.Enums.VpnConnectionStatus.Disconnected
        };

        await _connectionStateService.UpdateState(errorEvent, true);
    }
}
