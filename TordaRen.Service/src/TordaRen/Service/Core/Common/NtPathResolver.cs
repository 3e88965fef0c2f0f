using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TordaRen.Service.Core.Common;

internal static class NtPathResolver
{
    private const string NtPrefix = "\\??\\";
    private const string UncPrefix = "\\\\?\\";
    private const string DeviceRoot = "\\Device\\";

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint QueryDosDeviceW(ref char lpDeviceName, ref char lpTargetPath, uint ucchMax);

    /// <summary>
    /// Returns true for "\Device\..." paths with an empty win32Path, or for drive paths like "C:\x"
    /// mapped to "\Device\HarddiskVolume3\x" with win32Path "C:\x".
    /// </summary>
    public static bool TryToNtPath(ReadOnlySpan<char> input, out string ntPath, out string win32Path)
    {
        ntPath = string.Empty;
        win32Path = string.Empty;
        var normalized = input;
        if (input.StartsWith(NtPrefix.AsSpan(), StringComparison.Ordinal))
        {
            normalized = input[NtPrefix.Length..];
        }
        else if (input.StartsWith(UncPrefix.AsSpan(), StringComparison.Ordinal))
        {
            normalized = input[UncPrefix.Length..];
        }

        if (normalized.StartsWith(DeviceRoot.AsSpan(), StringComparison.OrdinalIgnoreCase))
        {
            ntPath = normalized.ToString();
            return true;
        }

        // Only drive-letter paths can be mapped; relative paths and UNC shares return false.
        if (normalized.Length < 3 || !char.IsAsciiLetter(normalized[0]) || normalized[1] != ':' || (normalized[2] != '\\' && normalized[2] != '/'))
        {
            return false;
        }

        // QueryDosDevice expects a null-terminated drive name such as "C:" without a trailing
        // slash.
        ReadOnlySpan<char> deviceName =
        [
            normalized[0],
            ':',
            '\0',
        ];
        // The target buffer is 260 characters; a longer device name makes the call fail and the
        // method return false.
        Span<char> ntTarget = stackalloc char[260];
        var result = QueryDosDevice(in MemoryMarshal.GetReference(deviceName), in MemoryMarshal.GetReference(ntTarget), (uint)ntTarget.Length);
        if (result == 0)
        {
            return false;
        }

        // The result can hold several null-separated names; only the first, active mapping is
        // used.
        var targetLen = ntTarget.IndexOf('\0');
        if (targetLen <= 0)
        {
            return false;
        }

        ReadOnlySpan<char> ntPrefix = ntTarget[..targetLen];
        // Keeps the separator, so "C:\x" becomes device name plus "\x".
        var tail = normalized[2..];
        ntPath = string.Concat(ntPrefix, tail);
        win32Path = normalized.ToString();
        return true;
    }

    /// <summary>
    /// Passes the first characters of the spans by reference, so no managed array is allocated or
    /// pinned.
    /// </summary>
    private static uint QueryDosDevice(in char deviceName, in char targetPath, uint maxLen) => QueryDosDeviceW(ref Unsafe.AsRef(in deviceName), ref Unsafe.AsRef(in targetPath), maxLen);
}
