/*
 * Event messages about a VPN connection: an error message carries a VpnError and inner error text,
 * while the shared base adds city code, server address and status, set by initializers.
 */
using System.Net;
using TordaRen.Rpc.Contract.Enums;

namespace TordaRen.Service.Features.Vpn.SharedEvents;

public sealed class ConnectionErrorOccurredMessage : ConnectionEventMessage
{
    public ConnectionErrorOccurredMessage(VpnError error, string innerError)
    {
        Error = error;
        InnerError = innerError;
    }
    public VpnError Error { get; }
    public string InnerError { get; }
}

public abstract class ConnectionEventMessage
{
    /// <summary>
    /// default! only silences nullable warnings; the value stays null unless an object initializer
    /// sets it.
    /// </summary>
    public string CityCode { get; init; } = default!;
    public IPAddress ServerIpAddress { get; init; } = default!;
    public VpnConnectionStatus Status { get; init; }
}
