namespace TordaRen.Rpc.Contract.Entities.Connection;

/// <summary>
/// One VPN gateway: its host name and its IP address as text.
/// </summary>
public sealed class AsaInfo
{
    public string Domain { get; init; } = string.Empty;
    public string Ip { get; init; } = string.Empty;
}
