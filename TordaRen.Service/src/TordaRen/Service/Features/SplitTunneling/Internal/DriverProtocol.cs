using System.Runtime.InteropServices;

namespace TordaRen.Service.Features.SplitTunneling.Internal;

internal static class DriverProtocol
{
    /// <summary>
    /// Sent in each header so the driver can reject a layout it does not understand.
    /// </summary>
    public const byte Version = 1;
}

/// <summary>
/// Sequential layout keeps field order fixed for the driver; Mode is followed by padding so the
/// luid falls on an 8-byte boundary.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct TordaRenConfigHeader
{
    public uint Version;
    public uint AppCount;
    public uint PhysicalIpV4;
    public byte Mode;
    public ulong TunnelAdapterLuid;
}

[StructLayout(LayoutKind.Sequential)]
internal struct TordaRenFilterContext
{
    public uint Version;
    public uint PhysicalIpV4;
}
