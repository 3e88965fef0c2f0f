/*
 * Converts an IPv4 address to a 32-bit integer with its first octet in the high byte.
 */
using System.Net;

namespace TordaRen.Service.NetworkFiltering
{
    static class Utils
    {
        public static uint ConvertIPAddressV4ToUint(IPAddress ipAddress)
        {
            byte[] bytes = ipAddress.GetAddressBytes();

            if(BitConverter.IsLittleEndian)
                Array.Reverse(bytes);

            return BitConverter.ToUInt32(bytes);
        }
    }
}
