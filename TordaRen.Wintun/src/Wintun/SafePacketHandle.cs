using TordaRen.Wintun.Interop;
using Microsoft.Win32.SafeHandles;
using System;
using System.Runtime.InteropServices;

namespace TordaRen.Wintun;

/// <summary>
/// A safe wrapper around Wintun read packet
/// </summary>
public sealed class SafePacketHandle : SafeHandle
{
    /// <summary>
    /// Kept so ReleaseHandle can hand the packet back to the session it was received from.
    /// </summary>
    private readonly IntPtr _sessionHandle;
    private readonly uint _length;

    /// <summary>
    /// Gets a bool value indicating whether the handle value is invalid.
    /// </summary>
    public override bool IsInvalid => handle == IntPtr.Zero;

    /// <summary>
    /// Gets the packet data
    /// </summary>
    /// <exception cref="ObjectDisposedException"></exception>
    public unsafe ReadOnlySpan<byte> Span
    {
        get
        {
            ObjectDisposedException.ThrowIf(this.IsInvalid, this);
            // The checked cast throws instead of producing a negative length if _length exceeds
            // int.MaxValue.
            return new ReadOnlySpan<byte>((void*)handle, checked((int)_length));
        }
    }

    /// <summary>
    /// The handle owns the ring memory at ptr until released; the session must outlive it, or the
    /// release call gets an ended session.
    /// </summary>
    internal unsafe SafePacketHandle(IntPtr sessionHandle, byte* ptr, uint length) : base(IntPtr.Zero, true)
    {
        _sessionHandle = sessionHandle;
        this.handle = (IntPtr)ptr;
        _length = length;
    }

    /// <summary>
    /// When overridden in a derived class, executes the code required to free the handle.
    /// </summary>
    /// <returns><see langword="true" /> if the handle is released successfully; otherwise, in the event of a catastrophic failure, <see langword="false" />. In this case, it generates a releaseHandleFailed Managed Debugging Assistant.</returns>
    protected override unsafe bool ReleaseHandle()
    {
        // Returns the packet's ring space to Wintun; holding packets undisposed keeps that space
        // occupied.
        WintunNativeMethods.WintunReleaseReceivePacket(_sessionHandle, (byte*)handle);
        this.handle = IntPtr.Zero;

        return true;
    }
}
