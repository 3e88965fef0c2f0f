/*
 * Input for IFirewall.EnableLeakProtection; both Connection and AdapterLuid may be null.
 */
using System.Net;

namespace TordaRen.Service.NetworkFiltering.Entities;

public readonly struct FirewallParams
{
    public required bool Persistent { get; init; }

    public required VpnConnectionParams? Connection { get; init; }
}

public readonly struct VpnConnectionParams
{
    public required IPAddress ServerIp { get; init; }

    public required ulong? AdapterLuid { get; init; }
}
