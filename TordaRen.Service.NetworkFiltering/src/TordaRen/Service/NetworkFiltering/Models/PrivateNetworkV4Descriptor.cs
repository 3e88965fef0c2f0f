/*
 * Holds one IPv4 address, mask and filter key, built only through Create from strings.
 */
using TordaRen.Common.Network;
using System.Net;

namespace TordaRen.Service.NetworkFiltering.Models;

internal sealed class PrivateNetworkV4Descriptor
{
    public uint IpAddress { get; }
    public uint Mask { get; }
    public Guid Key { get; }

    private PrivateNetworkV4Descriptor(uint ipAddress, uint mask, Guid key)
    {
        IpAddress = ipAddress;
        Mask = mask;
        Key = key;
    }

    /// <summary>
    /// IPAddress.Parse and Guid.Parse throw FormatException on bad text, so a malformed entry fails
    /// at creation. Address and mask pass through the same NetworkUtils conversion, so both share
    /// one byte order.
    /// </summary>
    public static PrivateNetworkV4Descriptor Create(string ipAddress, string mask, string key)
    {
        var ipAddressUint = NetworkUtils.ConvertIPAddressV4ToHostOrderUint(IPAddress.Parse(ipAddress));
        var maskUint = NetworkUtils.ConvertIPAddressV4ToHostOrderUint(IPAddress.Parse(mask));
        return new PrivateNetworkV4Descriptor(ipAddressUint, maskUint, Guid.Parse(key));
    }
}
