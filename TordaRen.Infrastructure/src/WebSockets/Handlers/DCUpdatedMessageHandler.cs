/*
 * Reacts to maintenance_activated messages for the gateway in use. It reloads the available
 * gateways, reconnects to the same city if the VPN is connected, and then notifies the pause
 * service. Messages that name another domain are ignored.
 */
using TordaRen.Contract.Entities.Connection;
using TordaRen.Contract.Entities.Server;
using TordaRen.Contract.WebSocket.Responses;
using TordaRen.Core.Interfaces.Connections;
using TordaRen.Core.Interfaces.VPN;
using TordaRen.Infrastructure.Http.DataCenter;
using TordaRen.Infrastructure.WebSockets.Abstract;
using TordaRen.Rpc.Contract.Enums;
using System.Text.Json;

namespace TordaRen.Infrastructure.WebSockets.Handlers;

public class DCUpdatedMessageHandler(IDataCenterService dataCenterService, IVpnConnectionManager vpnConnectionManager, IVpnConnectionStateService connectionStateService, IPauseConnectionService pauseConnectionService): IWebSocketMessageHandler
{

    public string Type => "maintenance_activated";
    public async Task Handle(string payload)
    {
        if(string.IsNullOrEmpty(payload))
        {
            throw new ArgumentException("This handler requires non-empty payload", nameof(payload));
        }

        DCUpdatedResponse response = JsonSerializer.Deserialize<DCUpdatedResponse>(payload)!;

        // Only maintenance on the current gateway matters, decided by an exact string comparison
        // with response.Domain.
        if(dataCenterService.CurrentGateway != response.Domain)
        {
            return;
        }

        // reload the gateway before trying to reconnect
        await dataCenterService.ReloadAvailableGatewaysAsync();
        // The state is read after the reload has been awaited.
        VpnState currentState = connectionStateService.CurrentState;

        // If the client is already connected, reconnect to the same city
        if(currentState.ConnectionStatus == VpnConnectionStatus.Connected)
        {
            await HandleConnectedStateUpdate(currentState);
        }

        // Runs whether or not a reconnect happened, and only after any reconnect has finished.
        pauseConnectionService.NotifyOfDCUpdate();
    }

    private async Task HandleConnectedStateUpdate(VpnState currentState)
    {
        ConnectionCountry? country = currentState.Server?.ConnectionCountry;

        // With no server or country there is no city to reconnect to, so nothing is done.
        if(country == null)
        {
            return;
        }

        // Reconnects by city code only, not to the specific server used before.
        await vpnConnectionManager.Connect(new ConnectParameters.City(country.CityCode));
    }
}
