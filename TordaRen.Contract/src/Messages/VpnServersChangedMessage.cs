namespace TordaRen.Contract.Messages;

/// <summary>
/// Сообщение об обновлении списка VPN-серверов.
/// </summary>
public sealed class VpnServersChangedMessage
{
    /// <summary>
    /// Carries no data, so subscribers must fetch the updated server list themselves.
    /// </summary>
    public VpnServersChangedMessage() { }
}
