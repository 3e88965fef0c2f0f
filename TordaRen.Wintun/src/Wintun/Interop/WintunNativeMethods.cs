/*
 * Declares the P/Invoke entry points into wintun.dll that WintunAdapter, WintunSession and
 * SafePacketHandle call. An adapter is created or opened, then closed. Sessions are started on an
 * adapter and later ended. Received packets are borrowed from the session ring and then released,
 * and outgoing packets are allocated in the ring, filled and sent.
 */
using System;
using System.Runtime.InteropServices;

namespace TordaRen.Wintun.Interop;

internal static class WintunNativeMethods
{
    private const string Dll = "wintun.dll";

    /// <summary>
    /// SetLastError is set on the calls whose zero or null result the callers turn into a Win32
    /// error code. CharSet.Unicode marshals the names as UTF-16 strings, and "in Guid" passes the
    /// GUID by reference.
    /// </summary>
    [DllImport("wintun.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern IntPtr WintunCreateAdapter(
        string name,
        string tunnelType,
        in Guid requestedGuid
    );

    [DllImport("wintun.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern IntPtr WintunOpenAdapter(
        string name
    );

    [DllImport("wintun.dll", CharSet = CharSet.Unicode, SetLastError = false)]
    internal static extern void WintunCloseAdapter(
        IntPtr adapter
    );

    [DllImport("wintun.dll", CharSet = CharSet.Unicode, SetLastError = false)]
    internal static extern void WintunGetAdapterLUID(
        IntPtr adapter,
        out ulong luid
    );

    [DllImport("wintun.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern IntPtr WintunStartSession(
        IntPtr adapter,
        uint capacity
    );

    [DllImport("wintun.dll", CharSet = CharSet.Unicode, SetLastError = false)]
    internal static extern void WintunEndSession(
        IntPtr session
    );

    [DllImport("wintun.dll", CharSet = CharSet.Unicode, SetLastError = false)]
    internal static extern IntPtr WintunGetReadWaitEvent(
        IntPtr session
    );

    /// <summary>
    /// Returns a pointer into the session ring that stays valid until it is passed to
    /// WintunReleaseReceivePacket.
    /// </summary>
    [DllImport("wintun.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static unsafe extern byte* WintunReceivePacket(
        IntPtr session,
        out uint packetSize
    );

    [DllImport("wintun.dll", CharSet = CharSet.Unicode, SetLastError = false)]
    internal static unsafe extern void WintunReleaseReceivePacket(
        IntPtr session,
        byte* packet
    );

    /// <summary>
    /// Returns null when the ring has no room; otherwise the caller must fill the buffer before
    /// passing it to WintunSendPacket.
    /// </summary>
    [DllImport("wintun.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static unsafe extern byte* WintunAllocateSendPacket(
        IntPtr session,
        uint packetSize
    );

    [DllImport("wintun.dll", CharSet = CharSet.Unicode, SetLastError = false)]
    internal static unsafe extern void WintunSendPacket(
        IntPtr session,
        byte* packet
    );
}
