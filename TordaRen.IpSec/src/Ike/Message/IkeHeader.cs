/*
 * Keeps one 28-byte IKE header as a private byte array and reads each field from it on demand,
 * with big-endian order for the two 32-bit numbers. Create builds an instance from field values,
 * and Parse builds one from received bytes after checking their length and version. WriteTo puts
 * the bytes back on the wire.
 */
using TordaRen.IpSec.Constants;
using System.Buffers.Binary;

namespace TordaRen.IpSec.Ike.Message;

public sealed class IkeHeader
{
    /// <summary>
    /// The layout is two 8-byte SPIs at offsets 0–15, four single-byte fields at 16–19, and two
    /// 4-byte numbers, so 8+8+4+4+4 gives the 28 in Size.
    /// </summary>
    public const int SpiSize = 8;
    public const int SpiROffset = SpiSize;
    public const int NextPayloadOffset = 16;
    public const int VersionOffset = 17;
    public const int ExchangeOffset = 18;
    public const int FlagsOffset = 19;
    public const int MessageIdOffset = 20;
    public const int TotalLengthOffset = 24;
    public const int Size = 28;

    /// <summary>
    /// This holds exactly Size bytes, and no member writes to it after construction.
    /// </summary>
    private readonly byte[] _raw;

    private IkeHeader(byte[] raw) => _raw = raw;

    public ReadOnlySpan<byte> SpiI => _raw.AsSpan(0, SpiSize);
    public ReadOnlySpan<byte> SpiR => _raw.AsSpan(SpiROffset, SpiSize);
    public PayloadType NextPayload => (PayloadType)_raw[NextPayloadOffset];
    public byte Version => _raw[VersionOffset];
    public ExchangeType Exchange => (ExchangeType)_raw[ExchangeOffset];
    public IkeFlags Flags => (IkeFlags)_raw[FlagsOffset];
    /// <summary>
    /// Bytes 00 00 00 05 at offset 20 read as 5.
    /// </summary>
    public uint MessageId => BinaryPrimitives.ReadUInt32BigEndian(_raw.AsSpan(MessageIdOffset));
    public uint TotalLength => BinaryPrimitives.ReadUInt32BigEndian(_raw.AsSpan(TotalLengthOffset));

    /// <summary>
    /// The buffer must hold at least Size bytes, or CopyTo throws.
    /// </summary>
    public void WriteTo(Span<byte> buffer) => _raw.CopyTo(buffer);

    public static IkeHeader Create(
        ReadOnlySpan<byte> spiI, ReadOnlySpan<byte> spiR,
        PayloadType nextPayload, ExchangeType exchange, IkeFlags flags,
        uint messageId, uint totalLength)
    {
        var bytes = new byte[Size];
        spiI.CopyTo(bytes);
        spiR.CopyTo(bytes.AsSpan(SpiSize));
        bytes[NextPayloadOffset] = (byte)nextPayload;
        // This is the same version byte that Parse requires, so a created header can be parsed
        // back.
        bytes[VersionOffset] = 0x20;
        bytes[ExchangeOffset] = (byte)exchange;
        bytes[FlagsOffset] = (byte)flags;
        BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(MessageIdOffset), messageId);
        BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(TotalLengthOffset), totalLength);
        return new IkeHeader(bytes);
    }

    public static IkeHeader Parse(ReadOnlySpan<byte> buffer)
    {
        if (buffer.Length < Size)
            throw new System.IO.InvalidDataException("IKE header too short");
        if (buffer[VersionOffset] != 0x20)
            throw new System.IO.InvalidDataException(
                $"Not an IKEv2 packet (version=0x{buffer[VersionOffset]:X2}, expected 0x{(byte)0x20:X2})");
        // Only the first Size bytes are copied, so the bytes that follow are dropped and later
        // changes to the caller's buffer do not reach the header. TotalLength is not checked here.
        return new IkeHeader(buffer[..Size].ToArray());
    }
}
