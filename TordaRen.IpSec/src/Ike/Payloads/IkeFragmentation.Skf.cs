using TordaRen.IpSec.Constants;
using TordaRen.IpSec.Ike.Init;
using TordaRen.IpSec.Ike.Message;

namespace TordaRen.IpSec.Ike.Payloads;

internal static partial class IkeFragmentation
{
    /// <summary>
    /// One IKE_AUTH datagram carrying an Encrypted Fragment payload (RFC 7383 §2.5): the IKE header, the
    /// 8-byte SKF header, then the sealed chunk. The ICV covers the header and the SKF header.
    /// </summary>
    private static byte[] BuildSkfMessage(
        IkeSaInit saInit,
        IkeSa ikeSa,
        ReadOnlySpan<byte> chunk,
        uint messageId,
        PayloadType nextPayload,
        ushort fragmentNumber,
        ushort totalFragments)
    {
        var skfLength = SkfHeaderPayload.HeaderSize + IkeSa.SealedLength(chunk.Length);
        var packet = new byte[IkeHeader.Size + skfLength];

        IkeHeader.Create(saInit.SpiI, ikeSa.SpiResponse, PayloadType.Skf, ExchangeType.IkeAuth, IkeFlags.Initiator,
                messageId, (uint)packet.Length)
            .WriteTo(packet);
        SkfHeaderPayload.Create(nextPayload, (ushort)skfLength, fragmentNumber, totalFragments)
            .WriteTo(packet.AsSpan(IkeHeader.Size));

        ikeSa.Seal(chunk, packet, IkeHeader.Size + SkfHeaderPayload.HeaderSize);
        return packet;
    }
}
