/*
 * Talks to the callout driver through its device object. It opens the device on first use, keeps
 * the handle, and sends buffered IOCTLs that carry input only. SetConfig packs a header followed
 * by length-prefixed UTF-16 NT paths into one byte array and sends it. ClearConfiguration sends an
 * empty clear request, but only when the device can be opened. A failed IOCTL drops the cached
 * handle so the next call reopens the device, and Dispose closes it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using TordaRen.Common.Enums;
using TordaRen.Service.Core.Common.Models;
using TordaRen.Service.Features.SplitTunneling.Internal;
using Microsoft.Win32.SafeHandles;

namespace TordaRen.Service.Core.Driver.Client;

public sealed class DriverClient : IDriverClient
{
    private const string DevicePath = @"\\.\TordaRenCalloutDriver";

    private const uint CtlDeviceType = 0x8100;

    // Method + access from wdm.h
    private const uint CtlMethodBuffered = 0;
    private const uint CtlFileAnyAccess = 0;
    private const uint CtlFileWriteAccess = 2;

    // CTL_CODE(CtlDeviceType, func, METHOD_BUFFERED, access)
    private const uint IoctlSetConfig   = 0x8100A000; // func 0x800, write access
    /// <summary>
    /// The codes combine device type 0x8100 shifted left by 16 (0x81000000), access shifted left by
    /// 14, and function shifted left by 2. For clear this is 0x81000000 plus 0 plus 0x2004, giving
    /// 0x81002004. For set, write access 2 gives 0x8000 and function 0x800 gives 0x2000, so the
    /// total is 0x8100A000.
    /// </summary>
    private const uint IoctlClearConfig = 0x81002004; // func 0x801, any access

    /// <summary>
    /// Cached device handle. It is null before the first open and after CloseDevice, and it may
    /// hold an invalid handle after a failed open, which TryOpenDevice disposes and replaces on its
    /// next call.
    /// </summary>
    private SafeFileHandle? _handle;

    /// <summary>
    /// Validation and sizing run over all apps before anything is written, so an over-long path
    /// throws before any buffer is built or IOCTL sent.
    /// </summary>
    public void SetConfig(IReadOnlyList<NtAppPath> apps, SplitTunnelingMode mode, uint physicalIpV4HostOrder, ulong tunnelAdapterLuid)
    {
        var headerSize = Unsafe.SizeOf<TordaRenConfigHeader>();
        var blobSize = 0;
        foreach (var app in apps)
        {
            if (app.NtPath.Length > ushort.MaxValue)
                throw new ArgumentException($"NT path exceeds {ushort.MaxValue} characters.", nameof(apps));
            // Each entry is a 2-byte character count plus the UTF-16 characters. For example, two
            // apps of 10 and 4 characters give (2 + 20) + (2 + 8) = 32 bytes after the header.
            blobSize += sizeof(ushort) + app.NtPath.Length * sizeof(char);
        }

        var input = new byte[headerSize + blobSize];
        var buffer = input.AsSpan();

        // The header is a struct written as raw bytes at offset 0, so its field layout and byte
        // order are the machine's and must match the layout the driver reads for
        // DriverProtocol.Version.
        var header = new TordaRenConfigHeader
        {
            Version = DriverProtocol.Version,
            AppCount = (uint)apps.Count,
            PhysicalIpV4 = physicalIpV4HostOrder,
            Mode = (byte)mode,
            TunnelAdapterLuid = tunnelAdapterLuid
        };
        MemoryMarshal.Write(buffer, header);

        // Append each path
        var offset = headerSize;
        foreach (var app in apps)
        {
            var span = app.NtPath.AsSpan();
            // The length check in the sizing loop guarantees this cast to ushort never truncates.
            var length = (ushort)span.Length;

            MemoryMarshal.Write(buffer.Slice(offset), length);
            offset += sizeof(ushort);

            // The characters are copied by reinterpreting the remaining bytes as chars. No
            // terminator is written, so only the length prefix marks where each path ends.
            span.CopyTo(MemoryMarshal.Cast<byte, char>(buffer.Slice(offset)));
            offset += span.Length * sizeof(char);
        }

        SendIoctl(IoctlSetConfig, input);
    }

    public void ClearConfiguration()
    {
        // If the device cannot be opened, the call returns quietly, unlike SetConfig, which throws
        // when the device is absent.
        if (TryOpenDevice() is null) return;
        SendIoctl(IoctlClearConfig, null);
    }

    public void Dispose()
    {
        CloseDevice();
    }

    private void SendIoctl(uint code, byte[]? input)
    {
        // OpenDevice reuses the cached handle or opens a new one, throwing Win32Exception if the
        // device cannot be opened.
        var safeHandle = OpenDevice();
        var success = NativeMethods.DeviceIoControl(
            safeHandle,
            code,
            input,
            (uint)(input?.Length ?? 0),
            null,
            0,
            out _,
            IntPtr.Zero);

        if (success) return;

        // Handle may be stale — drop it so the next call reopens the device.
        var error = Marshal.GetLastPInvokeError();
        // The error code is read before closing the handle, so the exception carries
        // DeviceIoControl's code.
        CloseDevice();
        throw new Win32Exception(error, $"IOCTL 0x{code:X8} failed");
    }

    private SafeFileHandle OpenDevice()
    {
        return TryOpenDevice() ?? throw new Win32Exception(Marshal.GetLastPInvokeError(), $@"Failed to open {DevicePath}");
    }

    private void CloseDevice()
    {
        _handle?.Dispose();
        _handle = null;
    }

    private SafeFileHandle? TryOpenDevice()
    {
        // A handle that is valid and not closed is reused, so repeated IOCTLs share one open.
        if (_handle is { IsInvalid: false, IsClosed: false })
            return _handle;

        _handle?.Dispose();
        // OPEN_EXISTING (3) makes the call fail instead of creating anything when the device is
        // not present; the handle is requested with read and write access.
        _handle = NativeMethods.CreateFileW(
            DevicePath,
            NativeMethods.GenericRead | NativeMethods.GenericWrite,
            0,
            IntPtr.Zero,
            NativeMethods.OpenExisting,
            NativeMethods.FileAttributeNormal,
            IntPtr.Zero);

        // On failure the invalid handle stays in _handle and null is returned, and CreateFileW's
        // last error remains for OpenDevice to report.
        return _handle is { IsInvalid: false } ? _handle : null;
    }

    private static class NativeMethods
    {
        internal const uint GenericRead = 0x80000000;
        internal const uint GenericWrite = 0x40000000;
        internal const uint OpenExisting = 3;
        internal const uint FileAttributeNormal = 0x80;

        /// <summary>
        /// SetLastError lets Marshal.GetLastPInvokeError return the Win32 error from these calls,
        /// and CharSet.Unicode matches the wide-character entry point.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern SafeFileHandle CreateFileW(
            string lpFileName,
            uint dwDesiredAccess,
            uint shareMode,
            IntPtr lpSecurityAttributes,
            uint dwCreationDisposition,
            uint dwFlagsAndAttributes,
            IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool DeviceIoControl(
            SafeFileHandle hDevice,
            uint dwIoControlCode,
            [In] byte[]? lpInBuffer,
            uint nInBufferSize,
            [Out] byte[]? lpOutBuffer,
            uint nOutBufferSize,
            out uint lpBytesReturned,
            IntPtr lpOverlapped);
    }
}
