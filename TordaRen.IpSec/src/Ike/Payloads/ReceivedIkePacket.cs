/*
 * Wraps one received IKE datagram: TryParse copies the wire bytes and parses the fixed header,
 * rejecting anything shorter. GetDecodedMessage then picks a path by the header's next payload. An
 * SK body is authenticated and decrypted in one step, while each SKF fragment is authenticated,
 * decrypted and handed to the accumulator, which yields the full message once all fragments have
 * arrived. Both paths check a 16-byte ICV in constant time over everything before it, then strip
 * padding using the last plaintext byte as its length.
 */
using TordaRen.IpSec.Ike.Init;
using TordaRen.IpSec.Ike.Message;

namespace TordaRen.IpSec.Ike.Payloads;

public class ReceivedIkePacket
{
    public IkeHeader Header { get; }
    private readonly byte[] _wirePacket;
    private ReceivedIkePacket(byte[] wirePacket, IkeHeader header)
    {
        _wirePacket = wirePacket;
        Header = header;
    }

    public static ReceivedIkePacket? TryParse(ReadOnlySpan<byte> raw)
    {
        var wire = IkePacket.ToWirePacket(raw);
        if (wire.Length < IkeHeader.Size)
        {
            return null;
        }

        return new ReceivedIkePacket(wire.ToArray(), IkeHeader.Parse(wire));
    }

    /// <summary>
    /// Returns the packet only when its message ID matches and at least one bit of flag is set;
    /// otherwise returns null.
    /// </summary>
    public static ReceivedIkePacket? TryParseResponseFor(ReadOnlySpan<byte> raw, uint expectedMessageId, Constants.IkeFlags flag = Constants.IkeFlags.Response)
    {
        var packet = TryParse(raw);
        return packet != null && packet.Header.MessageId == expectedMessageId && (packet.Header.Flags & flag) != 0 ? packet : null;
    }

    /// <summary>
    /// Reads the payloads unencrypted, straight after the header.
    /// </summary>
    public DecodedIkeMessage ParsePayloads()
        => new(IkePayloadFrame.Parse(_wirePacket.AsSpan(IkeHeader.Size), Header.NextPayload));

    public DecodedIkeMessage? GetDecodedMessage(IkeSa ikeSa, IkeFragmentAccumulator accumulator)
    {
        if (Header.NextPayload == Constants.PayloadType.Sk)
        {
            return DecryptSk(ikeSa);
        }

        if (Header.NextPayload == Constants.PayloadType.Skf)
        {
            var result = DecryptSkf(ikeSa);
            accumulator.Add(result);
            if (accumulator.IsComplete)
            {
                var (assembledPlaintext, firstNextPayload) = accumulator.Reassemble();
                return new DecodedIkeMessage(IkePayloadFrame.Parse(assembledPlaintext, firstNextPayload));
            }
        }
        // Null for any other next payload and for fragment sets still incomplete.
        return null;
    }

    /// <summary>
    /// Decrypts a received SK payload. The body format is: IV (16) | Encrypted data | ICV (16).
    /// </summary>
    public DecodedIkeMessage DecryptSk(IkeSa ikeSa)
    {
        var pmgBody = _wirePacket.AsSpan(IkeHeader.Size);

        if (pmgBody.Length < 4)
        {
            throw new InvalidDataException("SK payload body too short");
        }

        // The SK payload's next-payload byte names the first inner payload, which Parse needs to
        // start the chain.
        var innerFirstType = (Constants.PayloadType)pmgBody[0];

        var skData = pmgBody[4..];
        if (skData.Length < 32) // 16 IV + 16 ICV minimum
        {
            throw new InvalidDataException($"SK data too short: {skData.Length}");
        }

        // The payload header is rebuilt from its first byte and the actual remaining length rather
        // than copied, so the ICV covers IKE header | SK header | IV | ciphertext.
        byte[] assocData = [(byte)innerFirstType, 0, 0, 0];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(assocData.AsSpan(2), (ushort)(4 + skData.Length));
        Span<byte> calculatedMac = stackalloc byte[16];
        ikeSa.GetArHash([.. _wirePacket.AsSpan(..IkeHeader.Size), .. assocData, .. skData[..^16]], calculatedMac);
        if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(calculatedMac, skData[^16..]))
        {
            throw new System.Security.Cryptography.CryptographicException("SK ICV mismatch");
        }

        ReadOnlySpan<byte> iv = skData[..16];
        ReadOnlySpan<byte> ciphertext = skData[16..^16];

        // inner is scratch space tied to innerHolder, which using disposes at method exit.
        using var innerHolder = RentedArray<byte>.Create(ciphertext.Length, out var inner);
        ikeSa.Decrypt(iv, ciphertext, inner);

        // For example, 48 decrypted bytes ending in 3 leave 44 bytes of payloads after dropping 3
        // padding bytes and the length byte. A pad length past the buffer makes the slice throw.
        int padLen = inner[^1];

        var unencryptedPayloadData = inner[..^(padLen + 1)];

        // Parsing runs before innerHolder is disposed at method exit.
        return new DecodedIkeMessage(IkePayloadFrame.Parse(unencryptedPayloadData, innerFirstType));
    }

    public SkfFragmentPayload DecryptSkf(IkeSa ikeSa)
    {
        var body = _wirePacket.AsSpan(IkeHeader.Size);
        var header = SkfHeaderPayload.Parse(body);
        var afterHeader = body[SkfHeaderPayload.HeaderSize..];

        if (afterHeader.Length < 32) // 16 IV + 16 ICV minimum
        {
            throw new InvalidDataException("SKF fragment data too short");
        }

        // Unlike the SK path, the received SKF header bytes are authenticated as they arrived.
        byte[] assocData = [.. _wirePacket.AsSpan(..IkeHeader.Size), .. body[..SkfHeaderPayload.HeaderSize]];
        Span<byte> calculatedMac = stackalloc byte[16];
        ikeSa.GetArHash([.. assocData, .. afterHeader[..^16]], calculatedMac);

        if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
            calculatedMac, afterHeader[^16..]))
        {
            throw new System.Security.Cryptography.CryptographicException("SKF fragment ICV mismatch");
        }

        var iv = afterHeader[..16];
        var ciphertext = afterHeader[16..^16];

        using var decryptHolder = RentedArray<byte>.Create(ciphertext.Length, out var decrypted);
        ikeSa.Decrypt(iv, ciphertext, decrypted);

        var padLen = decrypted[^1];
        var plaintext = decrypted[..^(padLen + 1)];

        // ToArray copies the plaintext out because decryptHolder, which backs decrypted, is
        // disposed when the method returns.
        return new SkfFragmentPayload(header, plaintext.ToArray());
    }
}

/// <summary>
/// Fixed 8-byte fragment header: next payload, a critical/reserved byte, then payload length,
/// fragment number and total fragments as 16-bit big-endian fields.
/// </summary>
public sealed class SkfHeaderPayload
{

    public const int HeaderSize = 8;
    public const int LengthOffset = 2;
    public const int FragmentNumberOffset = 4;
    public const int TotalFragmentsOffset = 6;

    private readonly byte[] _raw;

    public Constants.PayloadType NextPayload => (Constants.PayloadType)_raw[0];
    public ushort PayloadLength => System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(_raw.AsSpan(LengthOffset));
    public ushort FragmentNumber => System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(_raw.AsSpan(FragmentNumberOffset));
    public ushort TotalFragments => System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(_raw.AsSpan(TotalFragmentsOffset));

    private SkfHeaderPayload(byte[] raw) { _raw = raw; }

    /// <summary>
    /// buffer must hold at least HeaderSize bytes.
    /// </summary>
    public void WriteTo(Span<byte> buffer)
    {
        _raw.CopyTo(buffer);
    }

    public static SkfHeaderPayload Create(
        Constants.PayloadType nextPayload,
        ushort payloadLength,
        ushort fragmentNumber,
        ushort totalFragments)
    {
        var raw = new byte[HeaderSize];
        raw[0] = (byte)nextPayload;
        // Critical Bit = 0, Reserved = 0
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(raw.AsSpan(LengthOffset), payloadLength);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(raw.AsSpan(FragmentNumberOffset), fragmentNumber);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(raw.AsSpan(TotalFragmentsOffset), totalFragments);
        return new SkfHeaderPayload(raw);
    }

    public static SkfHeaderPayload Parse(ReadOnlySpan<byte> body)
    {
        if (body.Length < HeaderSize)
        {
            throw new InvalidDataException("SKF payload body too short");
        }

        // Copies the header so it stays valid independent of the body's storage.
        return new SkfHeaderPayload(body[..HeaderSize].ToArray());
    }
}

/// <summary>
/// Pairs a fragment's header with its decrypted, unpadded plaintext for the accumulator.
/// </summary>
public sealed class SkfFragmentPayload
{
    public SkfHeaderPayload Header { get; }
    public byte[] Plaintext { get; }

    public SkfFragmentPayload(SkfHeaderPayload header, byte[] plaintext)
    {
        Header = header;
        Plaintext = plaintext;
    }
}
