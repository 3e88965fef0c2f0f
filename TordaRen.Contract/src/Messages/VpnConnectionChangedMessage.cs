using TordaRen.Contract.Entities.Connection;
using TordaRen.Contract.Entities.Server;
using TordaRen.Rpc.Contract.Enums;

namespace TordaRen.Contract.Messages;

/// <summary>
/// Сообщение, содержащее информацию о текущем состоянии подключения.
/// </summary>
public class VpnConnectionChangedMessage
{
    /// <summary>
    /// Текущее состояние подключения.
    /// </summary>
    public VpnConnectionStatus Status { get; set; }

    /// <summary>
    /// Информация о стране сервера.
    /// </summary>
    public ConnectionCountry? ConnectionCountry { get; set; }

    /// <summary>
    /// Параметры подключения.
    /// </summary>
    public ConnectParameters? ConnectParameters { get; set; }

    /// <summary>
    /// Содержит информацию об ошибке подключения.
    /// </summary>
    public VpnConnectionError? ConnectionError { get; set; }
}
