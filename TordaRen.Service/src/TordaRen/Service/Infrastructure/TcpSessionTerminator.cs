using TordaRen.Common.Network;
using TordaRen.Core.Extensions;
using TordaRen.Service.Features.Vpn.SharedEvents;
using CommunityToolkit.Mvvm.Messaging;
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using Windows.Win32;
using Windows.Win32.NetworkManagement.IpHelper;
using Microsoft.Extensions.Logging;

namespace TordaRen.Service.Infrastructure;

/// <summary>
/// Drops established TCP sessions so their sockets re-bind on a setting change instead of riding
/// a stale path (the egress server used to keep working after split tunneling flipped). Selective
/// per-connection delete only — never the binding sequence. Same layer as interface.cs /
/// GetIfTable2 in AdapterStatsCounter.
/// </summary>
internal sealed class TcpSessionTerminator(IMessenger messenger, ILogger<TcpSessionTerminator> logger) : ITcpSessionTerminator
{
    /// <param name="excludedRemoteIps">
    /// Remote IPs whose sessions are left alone — ApplyRoutes passes the VPN server IPs so
    /// resetting the data path doesn't sever the TLS control channel the service talks back
    /// to the client on.
    /// </param>
    public void FlushTcpSessions(IEnumerable<IPAddress>? excludedRemoteIps = null)
    {
        // Both sides are compared as network-order IPv4 values, as stored in dwRemoteAddr. Null
        // and an empty list both reset every active non-loopback session.
        HashSet<uint>? excluded = excludedRemoteIps?.Select(NetworkUtils.ConvertIPAddressV4ToNetworkOrderUint).ToHashSet();
        ResetSessions(row => excluded == null || !excluded.Contains(row.dwRemoteAddr));

        // Same-process Messenger (null token) runs notification-only recipients inline on the
        // calling (Avalonia UI) thread — SendToExplicitProcessesOrOnBackgroundThread dispatches
        // blocking explicit-token send handlers there, which deadlocks (reconnect freeze).
        messenger.SendOnBackgroundThread(new TcpSessionsResetMessage());
    }

    /// <summary>
    /// Drops only sessions whose path is one of <paramref name="executablePaths"/> — the
    /// per-process boundary flip (split-tunnel add/remove): sessions of every other app keep
    /// their sockets.
    /// </summary>
    public void FlushTcpSessionsOwnedBy(IReadOnlyCollection<string> executablePaths)
    {
        // Case-insensitive because Windows file paths are.
        HashSet<string> paths = executablePaths.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // One answer is cached per PID, so each owning process is opened once per flush. A PID
        // whose path can't be read is cached as not owned, and its sessions stay.
        Dictionary<uint, bool> ownedByPid = new();
        ResetSessions(row =>
        {
            if (!ownedByPid.TryGetValue(row.dwOwningPid, out bool owned))
            {
                string? path = GetProcessPath(row.dwOwningPid);
                owned = path != null && paths.Contains(path);
                ownedByPid[row.dwOwningPid] = owned;
            }

            return owned;
        });
    }

    private void ResetSessions(Func<MIB_TCPROW_OWNER_PID, bool> shouldReset)
    {
        List<MIB_TCPROW_OWNER_PID> rows = GetTcpRows(logger);
        int resetCount = 0;

        foreach (MIB_TCPROW_OWNER_PID row in rows)
        {
            // LISTEN, TIME_WAIT and CLOSED rows carry no live session to reset.
            if (!IsActiveTcpState(row.dwState))
            {
                continue;
            }

            if (IsLoopback(row.dwLocalAddr) || IsLoopback(row.dwRemoteAddr))
            {
                // Skip loopback addresses (127.0.0.1) to prevent infinite application loops
                // caused by intentional connection termination events
                continue;
            }

            if (!shouldReset(row))
            {
                continue;
            }

            // The owning PID is not part of the key; the connection is matched by its four-tuple.
            // Delete-TCB is the only state SetTcpEntry accepts.
            MIB_TCPROW_LH tcpRow = new()
            {
                Anonymous = new MIB_TCPROW_LH._Anonymous_e__Union
                {
                    dwState = MIB_TCP_STATE.MIB_TCP_STATE_DELETE_TCB
                },
                dwLocalAddr = row.dwLocalAddr,
                dwLocalPort = row.dwLocalPort,
                dwRemoteAddr = row.dwRemoteAddr,
                dwRemotePort = row.dwRemotePort
            };

            // A failed delete is logged and the loop moves on; only successes are counted.
            uint err = PInvoke.SetTcpEntry(tcpRow);
            if (err == 0)
            {
                resetCount++;
            }
            else
            {
                logger.LogWarning(
                    "SetTcpEntry {Err} for {LA}:{LP} → {RA}:{RP} (pid={Pid}, state={State})",
                    err,
                    new IPAddress(row.dwLocalAddr),
                    NetworkToHostPort(row.dwLocalPort),
                    new IPAddress(row.dwRemoteAddr),
                    NetworkToHostPort(row.dwRemotePort),
                    row.dwOwningPid,
                    row.dwState
                );
            }
        }

        // Total counts every fetched row, including those filtered out above.
        logger.LogInformation("TCP sessions reset: {N}/{Total}", resetCount, rows.Count);
    }

    private static string? GetProcessPath(uint pid)
    {
        try
        {
            using Process process = Process.GetProcessById((int)pid);
            return process.MainModule?.FileName;
        }
        catch
        {
            return null; // process exited or access denied
        }
    }

    private static bool IsActiveTcpState(MIB_TCP_STATE state) => state is
        MIB_TCP_STATE.MIB_TCP_STATE_SYN_SENT or
        MIB_TCP_STATE.MIB_TCP_STATE_SYN_RCVD or
        MIB_TCP_STATE.MIB_TCP_STATE_ESTAB or
        MIB_TCP_STATE.MIB_TCP_STATE_FIN_WAIT1 or
        MIB_TCP_STATE.MIB_TCP_STATE_FIN_WAIT2 or
        MIB_TCP_STATE.MIB_TCP_STATE_CLOSE_WAIT or
        MIB_TCP_STATE.MIB_TCP_STATE_CLOSING or
        MIB_TCP_STATE.MIB_TCP_STATE_LAST_ACK;

    /// <summary>
    /// Retrieves a snapshot of active TCP v4 connections. Safely handles concurrent updates
    /// and OS-level race conditions when sizing memory buffers.
    /// </summary>
    private static List<MIB_TCPROW_OWNER_PID> GetTcpRows(ILogger logger)
    {
        uint bufferSize = 0;
        byte[]? buffer = null;
        uint err = 0;

        // Loop a few times if the OS modifies the table size between allocations
        for (int attempt = 0; attempt < 3; attempt++)
        {
            // An empty span with bufferSize 0 only asks for the needed size. 2 is AF_INET, so only
            // IPv4 rows come back, unsorted.
            err = PInvoke.GetExtendedTcpTable(
                default(Span<byte>),
                ref bufferSize,
                (Windows.Win32.Foundation.BOOL)false,
                2,
                TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_ALL,
                0
            );

            if (err is 0 or 122u) // 122 is ERROR_INSUFFICIENT_BUFFER
            {
                buffer = new byte[bufferSize];
                err = PInvoke.GetExtendedTcpTable(
                    buffer,
                    ref bufferSize,
                    (Windows.Win32.Foundation.BOOL)false,
                    2,
                    TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_ALL,
                    0
                );

                if (err == 0)
                {
                    break;
                }

                // The table grew between the size probe and the fill, so the next attempt probes
                // again. If all three attempts hit this, the check below returns an empty list.
                if (err == 122u)
                {
                    logger.LogDebug("TCP table grew during execution, retrying buffer allocation...");
                    continue;
                }

                logger.LogWarning("GetExtendedTcpTable failed on attempt {Attempt}: {Err}", attempt + 1, err);
                return [];
            }

            logger.LogWarning("GetExtendedTcpTable size probe failed on attempt {Attempt}: {Err}", attempt + 1, err);
            return [];
        }

        if (err != 0 || buffer == null)
        {
            logger.LogError("Failed to fetch Extended TCP Table after multiple attempts due to high network churn.");
            return [];
        }

        // The buffer holds a 4-byte row count followed by fixed-size rows. With 24-byte rows and a
        // 100-byte buffer, (100 - 4) / 24 = 4 rows fit, even if the count says more.
        int rawCount = (int)MemoryMarshal.Read<uint>(buffer);
        int rowSize = Marshal.SizeOf<MIB_TCPROW_OWNER_PID>();

        // Prevent IndexOutOfRangeException if rows were removed between calls
        int availableRows = (buffer.Length - 4) / rowSize;
        int safeCount = Math.Min(rawCount, availableRows);

        if (safeCount < rawCount)
        {
            logger.LogWarning("TCP table rows truncated from {Count} to {SafeCount} due to concurrent size modification.", rawCount, safeCount);
        }

        List<MIB_TCPROW_OWNER_PID> results = new(safeCount);

        for (int i = 0; i < safeCount; i++)
        {
            int offset = 4 + i * rowSize;
            results.Add(MemoryMarshal.Read<MIB_TCPROW_OWNER_PID>(buffer.AsSpan(offset, rowSize)));
        }

        return results;
    }

    private static bool IsLoopback(uint networkOrderIp)
    {
        // On a little-endian host the first octet is the low byte of the network-order value, so
        // any 127.x.x.x address matches.
        return (networkOrderIp & 0xFF) == 127;
    }

    private static ushort NetworkToHostPort(uint networkOrderPort)
    {
        // The port sits in the low 16 bits in network order, so port 80 reads as 0x5000 and swaps
        // back to 0x0050.
        return BitConverter.IsLittleEndian
            ? BinaryPrimitives.ReverseEndianness((ushort)networkOrderPort)
            : (ushort)networkOrderPort;
    }
}
