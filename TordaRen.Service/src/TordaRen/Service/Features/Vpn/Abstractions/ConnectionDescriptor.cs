/*
 * Immutable value holding one connection's city code, server address, physical IPv4 address packed
 * in a uint, and tunnel adapter LUID.
 */
using System.Net;

namespace TordaRen.Service.Features.Vpn.Abstractions;

internal readonly struct ConnectionDescriptor(
    string cityCode,
    IPAddress serverIp,
    uint physicalIpV4,
    ulong tunnelAdapterLuid)
{
    public string CityCode { get; } = cityCode;

    public IPAddress ServerIp { get; } = serverIp;

    public uint PhysicalIpV4 { get; } = physicalIpV4;

    public ulong TunnelAdapterLuid { get; } = tunnelAdapterLuid;
}
