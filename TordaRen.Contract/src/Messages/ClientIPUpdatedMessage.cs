namespace TordaRen.Contract.Messages;

/// <summary>
/// Сообщение об обновлении IP-адреса клиента.
/// </summary>
public sealed class ClientIPUpdatedMessage
{
    /// <summary>
    /// The address is kept as given, with no parsing or validation.
    /// </summary>
    public ClientIPUpdatedMessage(string ipAddress)
    {
        IPAddress = ipAddress;
    }

    public string IPAddress { get; }
}
