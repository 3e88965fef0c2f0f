/*
 * Message types exchanged between VPN components: a connection-state change carrying server,
 * status, optional error and physical IPv4 and tunnel LUID, a physical-IP change, and two
 * payload-free signals.
 */
using TordaRen.Rpc.Contract.Enums;
using System.Net;

namespace TordaRen.Service.Features.Vpn.SharedEvents;

public sealed class ConnectionStateChangedMessage {
    public required string CityCode { get; init; }
    public required IPAddress ServerIpAddress { get; init; }
    public required VpnConnectionStatus Status { get; init; }
    /// <summary>
    /// Unlike the other members, this has a setter, so it can be filled in after the message is
    /// constructed.
    /// </summary>
    public uint PhysicalIpV4 { get; set; }
    public ulong TunnelAdapterLuid { get; init; }
    public VpnError? Error { get; init; }
    public string? ErrorDetail { get; init; }
}

public sealed class TunnelTornDownMessage;

public sealed class PhysicalIpChangedMessage {
    public uint PhysicalIpV4 { get; init; }
    public ulong TunnelAdapterLuid { get; init; }
}

public sealed class TcpSessionsResetMessage;
