/*
 * Converts IKE payloads to and from their chained wire form, in which every payload starts with a
 * 4-byte generic header whose first byte gives the type of the payload after it. IkePayload holds
 * only a type and a body, and IkePayloadFrame adds the header's next-type and flags.
 * IkePayloadFrame can write one framed payload or walk a received chain into frames, and
 * IkePayloadParser walks a chain the same way. PayloadExt turns a list of plain payloads into one
 * buffer and links each header to the type of the next element.
 */
using TordaRen.IpSec.Constants;

namespace TordaRen.IpSec.Ike.Message;

/// <summary>
/// En avkodad IKE-payload i payload-kedjan (RFC 7296 §3.2) med payloadens data.
/// </summary>
public class IkePayload
{
    /// <summary>Denna payloads typ-nummer (från NextPayload-fältet i föregående payload).</summary>
    public required PayloadType Type { get; init; }

    /// <summary>Payload-data utan den generiska headern (next payload, flags, length).</summary>
    public required byte[] Data { get; init; }

    /// <summary>Sant för Notify-payloads med minst fyra byte data.</summary>
    public bool IsNotify => Type == TordaRen.IpSec.Constants.PayloadType.Notify
                            && Data.Length >= 4;
}

/// <summary>En IKE-payload tillsammans med fälten från sin generiska header.</summary>
public sealed class IkePayloadFrame : IkePayload
{
    /// <summary>
    /// The header is the next-payload byte, the flags byte, and a 16-bit big-endian length that
    /// counts these 4 bytes as well as Data.
    /// </summary>
    public const int HeaderSize = 4;

    public PayloadType NextPayload { get; init; }
    public IkePayloadFlags Flags { get; init; }

    /// <summary>Writes this payload as wire format and returns written bytes.</summary>
    public int WriteTo(Span<byte> buffer, PayloadType nextType)
    {
        // The chain link comes from the nextType argument, and the NextPayload property is not
        // read. For example, 12 data bytes give a length of 16, written as 00 10 at buffer[2..4].
        // The method returns 16 so the caller can advance, and the buffer must have room for that
        // many bytes.
        var length = HeaderSize + Data.Length;
        buffer[0] = (byte)nextType;
        buffer[1] = (byte)Flags;
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(buffer[2..], (ushort)length);
        Data.CopyTo(buffer[4..]);
        return length;
    }

    /// <summary>
    /// A payload's own type is not in its header. The first type comes from firstType, and each
    /// later type comes from the previous header's next byte. The walk stops at None or at the end
    /// of body, so any bytes after a None payload are ignored, and an empty body gives an empty
    /// list.
    /// </summary>
    public static IReadOnlyList<IkePayloadFrame> Parse(ReadOnlySpan<byte> body, PayloadType firstType)
    {
        var result = new List<IkePayloadFrame>();
        var type = firstType;
        var pos = 0;
        while (type != PayloadType.None && pos < body.Length)
        {
            if (pos + HeaderSize > body.Length)
                throw new System.IO.InvalidDataException($"Truncated IKE payload at offset {pos}");
            var next = (PayloadType)body[pos];
            var flags = (IkePayloadFlags)body[pos + 1];
            var payloadLength = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(body[(pos + 2)..]);
            // A length below 4 is rejected because it would not move pos forward, and a zero
            // length would loop forever. The second check catches a length that runs past the
            // body. For example, at pos 8 a length of 0x000C in a 24-byte body passes because 8+12
            // ≤ 24; it yields 8 data bytes and pos becomes 20.
            if (payloadLength < HeaderSize || pos + payloadLength > body.Length)
                throw new System.IO.InvalidDataException($"IKE payload length {payloadLength} invalid at offset {pos}");
            result.Add(new IkePayloadFrame
            {
                Type = type,
                NextPayload = next,
                Flags = flags,
                Data = body.Slice(pos + HeaderSize, payloadLength - HeaderSize).ToArray(),
            });
            type = next;
            pos += payloadLength;
        }
        return result;
    }
}

/// <summary>Low-level raw frame parser for IKE payload chains.</summary>
public static class IkePayloadParser
{
    /// <summary>
    /// This performs the same walk with the same checks as IkePayloadFrame.Parse, so the same input
    /// gives the same frames.
    /// </summary>
    public static IReadOnlyList<IkePayloadFrame> Parse(ReadOnlySpan<byte> body, PayloadType firstType)
    {
        var result = new List<IkePayloadFrame>();
        var type = firstType;
        var pos = 0;
        while (type != PayloadType.None && pos < body.Length)
        {
            if (pos + IkePayloadFrame.HeaderSize > body.Length)
                throw new System.IO.InvalidDataException($"Truncated IKE payload at offset {pos}");
            var next = (PayloadType)body[pos];
            var flags = (IkePayloadFlags)body[pos + 1];
            var payloadLength = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(body[(pos + 2)..]);
            if (payloadLength < IkePayloadFrame.HeaderSize || pos + payloadLength > body.Length)
                throw new System.IO.InvalidDataException($"IKE payload length {payloadLength} invalid at offset {pos}");
            result.Add(new IkePayloadFrame
            {
                Type = type,
                NextPayload = next,
                Flags = flags,
                Data = body.Slice(pos + IkePayloadFrame.HeaderSize, payloadLength - IkePayloadFrame.HeaderSize).ToArray(),
            });
            type = next;
            pos += payloadLength;
        }
        return result;
    }
}

/// <summary>Bekväma verktyg för <see cref="TordaRen.IpSec.Constants.PayloadType" />.</summary>
internal static class PayloadExt
{
    /// <summary>
    /// The array is stored by reference, not copied.
    /// </summary>
    public static IkePayload ToPayload(this PayloadType payloadType, byte[] data) =>
        new() { Type = payloadType, Data = data };

    /// <summary>Serialiserar payloads till en kedja där varje payload får sin generiska header.</summary>
    public static byte[] SerializeAndConcat(this IReadOnlyList<IkePayload> payloads)
    {
        var total = 0;
        // The first pass sizes the buffer exactly. For example, payloads with 10 and 20 data bytes
        // need 14 + 24 = 38 bytes, and an empty list gives an empty array.
        for (var i = 0; i < payloads.Count; i++) total += IkePayloadFrame.HeaderSize + payloads[i].Data.Length;
        var buf = new byte[total];
        var pos = 0;
        for (var i = 0; i < payloads.Count; i++)
        {
            // The last payload's header gets None, which closes the chain. Flags stay at their
            // default value because only Type and Data are carried over.
            var nextType = i + 1 < payloads.Count ? payloads[i + 1].Type : PayloadType.None;
            var frame = new IkePayloadFrame { Type = payloads[i].Type, Data = payloads[i].Data };
            pos += frame.WriteTo(buf.AsSpan(pos), nextType);
        }
        return buf;
    }
}
