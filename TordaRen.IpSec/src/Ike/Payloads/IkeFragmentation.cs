/*
 * Splits an outgoing message into encrypted fragments when its wire form exceeds 280 bytes. A
 * message at or under the limit goes out unchanged as a single element. Otherwise the serialized
 * inner payloads are cut into fixed-size plaintext chunks, and BuildSkfMessage wraps each one with
 * its 1-based number and the total count.
 */
using TordaRen.IpSec.Constants;
using TordaRen.IpSec.Ike.Init;
using TordaRen.IpSec.Ike.Message;

namespace TordaRen.IpSec.Ike.Payloads;

internal static partial class IkeFragmentation
{

    public const int MaxIkeMessageBytes = 280;

    private const int MinChunkSize = 64;

    public static IReadOnlyList<byte[]> FragmentIfNeeded(
        IkeSaInit saInit,
        IkeSa saInitResponse,
        EncryptedMessage message,
        List<IkePayload> inner)
    {
        var innerFirstType = inner[0].Type;
        var fullPlaintext = PayloadExt.SerializeAndConcat(inner);

        if (message.Data.Length <= MaxIkeMessageBytes)
        {
            return [message.Data];
        }

        var chunks = SplitPlaintext(fullPlaintext);
        var fragments = new List<byte[]>(chunks.Count);

        for (ushort i = 0; i < chunks.Count; i++)
        {
            var fragNum = (ushort)(i + 1);
            // Only the first fragment names the first inner payload's type as its next payload;
            // later fragments carry None.
            var nextPayload = (fragNum == 1)
                ? innerFirstType
                : PayloadType.None;

            var skf = BuildSkfMessage(
                saInit,
                saInitResponse,
                chunks[i].Span,
                message.Id,
                nextPayload,
                fragNum,
                (ushort)chunks.Count);

            fragments.Add(skf);
        }

        return fragments;
    }

    private static List<ReadOnlyMemory<byte>> SplitPlaintext(byte[] plaintext)
    {
        // Resolves to 196 bytes, so a 500-byte plaintext yields chunks of 196, 196 and 108.
        var chunkSize = Math.Max(MinChunkSize, 196);
        var chunks = new List<ReadOnlyMemory<byte>>();
        var offset = 0;

        while (offset < plaintext.Length)
        {
            var length = Math.Min(chunkSize, plaintext.Length - offset);
            chunks.Add(plaintext.AsMemory(offset, length));
            offset += chunkSize;
        }

        return chunks;
    }
}
