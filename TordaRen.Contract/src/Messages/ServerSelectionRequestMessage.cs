using TordaRen.Contract.Entities.Server;
using TordaRen.Rpc.Contract.Enums;

namespace TordaRen.Contract.Messages;

/// <summary>
/// Представляет сообщение, которое описывает запрос пользователя на выбор VPN-сервера.
/// Используется для передачи выбранного сервера и текущего состояния VPN-подключения между компонентами приложения.
/// </summary>
public class ServerSelectionRequestMessage
{
    /// <summary>
    /// Сервер, выбранный пользователем.
    /// </summary>
    public VpnServer Server { get; }

    /// <summary>
    /// Текущий статус VPN-подключения в момент отправки сообщения.
    /// </summary>
    public VpnConnectionStatus ConnectionStatus { get; }

    /// <summary>
    /// Создаёт новое сообщение о запросе выбора VPN-сервера.
    /// </summary>
    public ServerSelectionRequestMessage(VpnServer server, VpnConnectionStatus connectionStatus)
    {
        // The status is captured at send time and may be stale when handled, so subscribers should
        // not treat it as the live connection state.
        Server = server;
        ConnectionStatus = connectionStatus;
    }
}
