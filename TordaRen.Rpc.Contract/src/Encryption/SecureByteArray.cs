/*
 * Holds decrypted secret bytes in a pinned managed array. The array is locked in memory where
 * possible and wiped on disposal. The public constructor decrypts DPAPI-protected data first, and
 * Zero wipes any other array.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace TordaRen.Rpc.Contract.Encryption;

public sealed class SecureByteArray : IDisposable
{
    private readonly uint _byteCount;
    private readonly bool _virtualLocked;
    private GCHandle _handle;

    /// <summary>
    /// The entropy and scope must match those used when the data was protected, or Unprotect
    /// throws.
    /// </summary>
    public SecureByteArray(byte[] protectedData, byte[]? entropy, DataProtectionScope scope = DataProtectionScope.CurrentUser, bool lockMemory = true)
        : this(ProtectedData.Unprotect(protectedData, entropy, scope), lockMemory) { }

    /// <summary>
    /// Pins the buffer so its address stays fixed for VirtualLock and for the later wipe in
    /// Dispose.
    /// </summary>
    private SecureByteArray(byte[] buffer, bool lockMemory)
    {
        Buffer = buffer;
        var len = Buffer.Length;
        _handle = GCHandle.Alloc(Buffer, GCHandleType.Pinned);
        _byteCount = (uint)len;

        var ptr = _handle.AddrOfPinnedObject();
        var size = (UIntPtr)_byteCount;

        // try extra security: prevent pagefile leakage
        if (!lockMemory) return; // true by default, it may fail

        _ = VirtualLock(ptr, size);
        _virtualLocked = true;
    }

    public byte[] Buffer { get; }

    public bool Disposed { get; private set; }

    [DllImport("kernel32.dll", EntryPoint = "RtlZeroMemory")]
    private static extern void RtlZeroMemory(nint ptr, nuint cnt);

    [DllImport("kernel32.dll", EntryPoint = "VirtualLock")]
    private static extern bool VirtualLock(nint lpAddress, nuint dwSize);

    [DllImport("kernel32.dll", EntryPoint = "VirtualUnlock")]
    private static extern bool VirtualUnlock(nint lpAddress, nuint dwSize);

    /// <summary>
    /// Runs only once. It zeros the whole buffer before unpinning, so Buffer reads as zeros
    /// afterwards.
    /// </summary>
    public void Dispose()
    {
        if (Disposed) return;

        var ptr = _handle.AddrOfPinnedObject();
        var size = (UIntPtr)_byteCount;

        RtlZeroMemory(ptr, size); // wipe buffer

        if (_virtualLocked)
        {
            VirtualUnlock(ptr, size);
        }

        _handle.Free(); // release pin

        Disposed = true;
    }

    /// <summary>
    /// Null or empty arrays are left alone. Other arrays are pinned only while they are zeroed.
    /// </summary>
    public static void Zero(byte[]? buffer)
    {
        if (buffer == null || buffer.Length < 1)
            return;

        var handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
        try
        {
            RtlZeroMemory(handle.AddrOfPinnedObject(), (UIntPtr)buffer.Length);
        }
        finally
        {
            handle.Free();
        }
    }
}
