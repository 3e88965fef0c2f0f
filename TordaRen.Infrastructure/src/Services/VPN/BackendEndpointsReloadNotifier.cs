/*
 * Watches client IP updates from the messenger and asks for a reload of the backend endpoints only
 * when a known IP really changes while the VPN is disconnected. It keeps the last seen IP in one
 * field, and the first non-null IP only sets that field.
 */
using TordaRen.Contract.Messages;
using TordaRen.Core.Interfaces.VPN;
using TordaRen.Rpc.Contract.Enums;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;

namespace TordaRen.Infrastructure.Services.VPN;

public sealed class BackendEndpointsReloadNotifier(
    IVpnConnectionStateService vpnConnectionStateService,
    IMessenger messenger,
    ILogger<BackendEndpointsReloadNotifier> logger
) : IRecipient<ClientIPUpdatedMessage>
{
    /// <summary>
    /// Null until the first non-null IP arrives. A null value here means there is no earlier IP to
    /// compare against.
    /// </summary>
    private volatile string? _currentIp;

    public void Receive(ClientIPUpdatedMessage message)
    {
        string? newIp = message.IPAddress;

        if(newIp == null || newIp == _currentIp)
        {
            return;
        }

        string? previousIp = _currentIp;
        _currentIp = newIp;

        if(previousIp == null) // initial IP response, not a change
        {
            return;
        }

        // reload endpoints if ip address change is detected and vpn is disconnected. 
        if(vpnConnectionStateService.VpnStatus != VpnConnectionStatus.Disconnected)
        {
            return;
        }

        logger.LogInformation("Client IP changed ({Previous} → {Current}), reloading backend endpoints", previousIp, newIp);
        messenger.Send(BackendEndpointsReloadRequestedMessage.Instance);
    }
}
