using System.Buffers.Binary;
using System.ComponentModel;
using System.Net;

namespace TordaRen.Common.Network;

public static class NetworkUtils
{
    private static readonly TimeSpan MaxRetryDelay = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The address as the number it names, e.g. 10.0.0.1 → 0x0A000001: the form WFP conditions compare.
    /// </summary>
    public static uint ConvertIPAddressV4ToHostOrderUint(this IPAddress address) =>
        BinaryPrimitives.ReadUInt32BigEndian(V4Bytes(address));

    /// <summary>
    /// The address as its four bytes lie in memory (an in_addr), the form the IP helper rows hold.
    /// </summary>
    public static uint ConvertIPAddressV4ToNetworkOrderUint(this IPAddress address) =>
        BitConverter.ToUInt32(V4Bytes(address));

    /// <summary>
    /// The wait before retry <paramref name="attempt"/> (1 for the first): 1 s, 2 s, 4 s, … up to 30 s.
    /// </summary>
    public static TimeSpan CalculateRetryDelay(int attempt)
    {
        var delay = TimeSpan.FromSeconds(Math.Pow(2, Math.Clamp(attempt - 1, 0, 5)));
        return delay > MaxRetryDelay ? MaxRetryDelay : delay;
    }

    /// <summary>
    /// Throws the Win32 error a native call returned; 0 is success.
    /// </summary>
    public static void ThrowIfFailed(uint win32Error)
    {
        if (win32Error != 0)
            throw new Win32Exception(unchecked((int)win32Error));
    }

    /// <summary>
    /// The dotted subnet mask of a prefix length, e.g. 24 → 255.255.255.0.
    /// </summary>
    public static string PrefixToMaskString(int prefixLength)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(prefixLength);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(prefixLength, 32);
        var mask = prefixLength == 0 ? 0u : uint.MaxValue << (32 - prefixLength);
        Span<byte> bytes = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(bytes, mask);
        return new IPAddress(bytes).ToString();
    }

    private static byte[] V4Bytes(IPAddress address)
    {
        var bytes = (address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address).GetAddressBytes();
        if (bytes.Length != 4)
            throw new ArgumentException($"{address} is not an IPv4 address.", nameof(address));
        return bytes;
    }
}
