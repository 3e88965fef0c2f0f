/*
 * Wraps a native Wintun session and its read-wait event. ReceivePacket polls the receive ring and
 * sleeps on the event while the ring is empty. It hands out each packet as a SafePacketHandle.
 * SendPacket reserves space in the send ring, copies the bytes in and submits them. Dispose and
 * the finalizer share DoDispose, which ends the session once.
 */
using TordaRen.Wintun.Interop;
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;

namespace TordaRen.Wintun;

/// <summary>
/// A wrapper around WintunSessionHandle
/// </summary>
public sealed class WintunSession : IDisposable
{
    private const int ERROR_NO_MORE_ITEMS = 259;
    private const int ERROR_HANDLE_EOF = 38;
    /// <summary>
    /// This is 65535 bytes; SendPacket rejects a longer span before it touches the ring.
    /// </summary>
    private const int WINTUN_MAX_IP_PACKET_SIZE = 0xFFFF;
    private readonly IntPtr _handle;
    private readonly IntPtr _readWaitEvent;
    private readonly Lock _disposeGate = new();
    private bool _disposed;
    internal WintunSession(IntPtr handle, IntPtr readWaitEvent)
    {
        _handle = handle;
        _readWaitEvent = readWaitEvent;
    }

    /// <summary>
    /// Receive outgoing packets
    /// </summary>
    /// <returns></returns>
    /// <exception cref="Win32Exception"></exception>
    public unsafe SafePacketHandle ReceivePacket(CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Cancellation is checked once per pass, so after it is requested the method returns null
        // within about one 250 ms wait.
        while (!cancellationToken.IsCancellationRequested)
        {
            byte* ptr = WintunNativeMethods.WintunReceivePacket(_handle, out uint length);
            if (ptr != null)
            {
                // The packet stays in the ring until the returned handle is disposed, which calls
                // WintunReleaseReceivePacket.
                return new SafePacketHandle(_handle, ptr, length);
            }
            // This is read right after the failed call, so no other call can overwrite the error
            // that SetLastError captured.
            int win32Error = Marshal.GetLastWin32Error();
            switch (win32Error)
            {
                case ERROR_HANDLE_EOF:
                    // End of file means the session is closing; callers get null here and on
                    // cancellation, so they must check for it.
                    return null!;
                case ERROR_NO_MORE_ITEMS:
                    WaitForSingleObject(_readWaitEvent, 250); /* Wait for 250ms or data available. */
                    continue;
                default:
                    throw new Win32Exception(win32Error, "Error while receiving packet from Wintun");
            }
        }

        return null!;
    }

    /// <summary>
    /// Sends data to clients.
    /// </summary>
    /// <param name="packet"></param>
    /// <exception cref="ArgumentOutOfRangeException"></exception>
    public unsafe void SendPacket(ReadOnlySpan<byte> packet)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (packet.Length > WINTUN_MAX_IP_PACKET_SIZE)
            throw new ArgumentOutOfRangeException(nameof(packet), "Packet exceeded maximal size");

        byte* ptr = WintunNativeMethods.WintunAllocateSendPacket(_handle, (uint)packet.Length);
        // A full send ring drops the packet without raising any error.
        if (ptr == null)
            return; /* Packet dropped, ring capacity exceeded. */
        packet.CopyTo(new Span<byte>(ptr, packet.Length));
        WintunNativeMethods.WintunSendPacket(_handle, ptr);
    }

    [DllImport("kernel32.dll")]
    private static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);

    /// <summary>
    /// Releases all resources used by the current instance.
    /// </summary>
    public void Dispose()
    {
        DoDispose();
        // Prevent GC from cleaning up handle.
        GC.SuppressFinalize(this);
    }

    ~WintunSession()
    {
        DoDispose();
    }

    private void DoDispose()
    {
        using (_disposeGate.EnterScope())
        {
            // The flag is claimed under the lock so Dispose and the finalizer end the session only
            // once; the native call then runs outside the lock.
            if (_disposed) return;
            _disposed = true;
        }

        // End session
        WintunNativeMethods.WintunEndSession(_handle);
    }
}
