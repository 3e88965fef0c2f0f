/*
 * Walks SA payload proposals by their length fields and reports whether one carries the given
 * protocol ID in byte 5.
 */
using TordaRen.IpSec.Constants;
using System.Buffers.Binary;

namespace TordaRen.IpSec.Ike.Payloads;

internal static class SaPayloadReader
{
    public static bool ContainsProtocol(ReadOnlySpan<byte> saBody, ProtocolId protocol)
    {
        var pos = 0;
        while (pos + 8 <= saBody.Length)
        {
            var last = saBody[pos];
            var length = BinaryPrimitives.ReadUInt16BigEndian(saBody[(pos + 2)..]);
            if (saBody[pos + 5] == (byte)protocol)
            {
                return true;
            }

            // A zero length would leave pos unchanged and loop forever, and a last flag of 0 ends
            // the list.
            if (last == 0 || length == 0)
            {
                break;
            }

            pos += length;
        }

        return false;
    }
}
