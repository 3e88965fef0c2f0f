using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using TordaRen.Build.Variables;
using TordaRen.Core.Interfaces.Connections;

namespace TordaRen.Service.Features.Vpn.Network;

/// <summary>
/// Implementation of IOtherVpnDetector that checks for other VPN connections.
/// Uses two detection patterns: network interfaces (IKEv2 and WireGuard) and RAS (Windows IKEv2/VPN).
/// </summary>
public sealed partial class OtherVpnDetector : IOtherVpnDetector
{
    // Interface type 53 (IF_TYPE_PROP_VIRTUAL), not a named NetworkInterfaceType member.
    private const int IfTypePropVirtual = 53;

    [DllImport("rasapi32.dll", EntryPoint = "RasEnumConnectionsW", CharSet = CharSet.Unicode)]
    private static extern int RasEnumConnections(
        [In, Out] RASCONN[]? lpRasConn,
        ref int lpCb,
        ref int lpConnections);

    /// <summary>
    /// Checks if there is an active traditional VPN on the user's machine.
    /// Two checks run in parallel:
    /// 1. Network interfaces used by standard IKEv2 / WireGuard apps
    /// 2. Windows RAS connections with a VPN device type
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>True if traditional VPN is currently connected, false otherwise.</returns>
    public async Task<bool> VpnDetected(CancellationToken ct = default)
    {
        // Run both checks in parallel with the app cancellation token
        Task<bool>[] checks =
        [
            Task.Run(CheckNetworkInterfaces, ct),
            Task.Run(CheckRasConnections, ct),
        ];

        bool[] results = await Task.WhenAll(checks);

        // Any single positive result counts; an exception from either check fails the whole call
        // rather than being treated as false.
        return results[0] || results[1];
    }

    private static bool CheckNetworkInterfaces()
    {
        // Tunnel or virtual interfaces that are up, excluding our own IKEv2 adapter, with active routes
        var activeInterfaces = NetworkInterface.GetAllNetworkInterfaces()
            .Where(static x =>
                x.NetworkInterfaceType == NetworkInterfaceType.Tunnel
                || x.NetworkInterfaceType == (NetworkInterfaceType)IfTypePropVirtual)
            .Where(static x => x.OperationalStatus == OperationalStatus.Up)
            .Where(static x => !Guid.TryParse(x.Id, out Guid g)
                || g != BuildConfig.Ikev2AdapterGuid)
            .Where(HasActiveRoutes);

        return activeInterfaces.Any();
    }

    private static bool CheckRasConnections()
    {
        int entrySize = Marshal.SizeOf<RASCONN>();
        // The first call offers room for one entry; the API reports the needed size in bufSize
        // when more connections exist.
        int bufSize = entrySize;
        int total = 0;

        var arr = new RASCONN[1];
        arr[0].dwSize = entrySize;
        int ret = RasEnumConnections(arr, ref bufSize, ref total);

        // Error 603 means the buffer was too small and bufSize now holds the required bytes, e.g.
        // 3 entries give 3 × entrySize.
        if (ret == 603) // ERROR_BUFFER_TOO_SMALL
        {
            int count = bufSize / entrySize;
            arr = new RASCONN[count];
            // Each entry's dwSize must be set before the call, since the API checks it to tell
            // which structure layout the caller uses.
            for (int i = 0; i < count; i++) arr[i].dwSize = entrySize;
            bufSize = count * entrySize;
            ret = RasEnumConnections(arr, ref bufSize, ref total);
        }

        // Only the first total entries are filled; any other return code, including a second 603
        // from a connection added between calls, counts as no VPN.
        return ret == 0 && arr.Take(total).Any(x =>
            x.szDeviceType.Equals("vpn", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Pack = 4 and the field order must match the native RASCONN layout; changing either gives a
    /// wrong entry size and shifts szDeviceType.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
    private struct RASCONN
    {
        public int dwSize;
        /// <summary>
        /// Held as long so the handle keeps a fixed 8-byte slot in the layout.
        /// </summary>
        private long _hrasconn;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)]
        private string _entryName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)]
        public string szDeviceType;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 129)]
        private string _deviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        private string _phonebook;

        private int _subEntryId;
        private Guid _guidEntry;
        private int _flags;
        private long _luid;
        private Guid _guidCorrelationId;
    }
}
