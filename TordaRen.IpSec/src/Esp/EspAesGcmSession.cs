using TordaRen.IpSec.Algos.Encryption;
using TordaRen.IpSec.Ike.Auth.Keys;
using System.Buffers.Binary;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;

namespace TordaRen.IpSec.Esp;

/// <summary>
/// ESP with AES-GCM; needs only 4-byte alignment, and the tag serves as the ICV.
/// </summary>
internal sealed class EspAesGcmSession : EspSession
{
    // Offset where encrypted payload begins in the output buffer.
    // Derived from: SPI(4) + SeqNum(4) + explicit IV(8) = 16 bytes; the ICV follows the ciphertext.
    private const int GcmPayloadOffset = 16;

    // RFC4303 §2.4: payload must be padded to 4-byte alignment
    private const int GcmBlockAlignment = 4;
    private const int GcmTagLen = AesGcm16.TagSize;

    private readonly Microsoft.Extensions.Logging.ILogger _logger;

    private readonly AesGcm16 _aesGcmOut;
    private readonly AesGcm16 _aesGcmIn;
    private readonly ReadOnlyMemory<byte> _saltOut;
    private readonly ReadOnlyMemory<byte> _saltIn;

    protected override string SessionName => "GCM";

    internal EspAesGcmSession(GcmChildSaKeys keys, Microsoft.Extensions.Logging.ILogger logger)
        : base(keys.RemoteSpi, GcmBlockAlignment, GcmPayloadOffset + GcmTagLen, logger)
    {
        _logger = logger;
        _saltIn = keys.SaltIn;
        _saltOut = keys.SaltOut;

        _aesGcmOut = new AesGcm16(keys.EncKeyOut);
        _aesGcmIn = new AesGcm16(keys.EncKeyIn);
    }

    protected override byte[] Encrypt(ReadOnlySpan<byte> plainText, uint seqNum)
    {
        // SPI(4) + seq(4) + explicit IV(8) + ciphertext + 16-byte tag.
        var output = new byte[GcmPayloadOffset + plainText.Length + GcmTagLen];
        RemoteEspSpi.CopyTo(output, 0);
        BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(SeqOffset), seqNum);

        // The explicit IV only has to be unique under this key (RFC 4106 §3.1); the sequence number is.
        var iv = output.AsSpan(EspHeaderSize, AesGcm16.IvSizeBytes);
        BinaryPrimitives.WriteUInt64BigEndian(iv, seqNum);

        Span<byte> nonce = stackalloc byte[AesGcm16.NonceSizeBytes];
        BuildNonce(nonce, _saltOut.Span, iv);
        Span<byte> aad = stackalloc byte[EspHeaderSize];
        FillAad(aad, RemoteEspSpi, seqNum);

        _aesGcmOut.Encrypt(nonce, plainText, aad,
            output.AsSpan(GcmPayloadOffset, plainText.Length),
            output.AsSpan(GcmPayloadOffset + plainText.Length, GcmTagLen));
        return output;
    }

    protected override byte[] Decrypt(ReadOnlySpan<byte> frame, uint seqNum)
    {
        var cipherLen = frame.Length - GcmPayloadOffset - GcmTagLen;

        Span<byte> nonce = stackalloc byte[AesGcm16.NonceSizeBytes];
        BuildNonce(nonce, _saltIn.Span, frame.Slice(EspHeaderSize, AesGcm16.IvSizeBytes));
        Span<byte> aad = stackalloc byte[EspHeaderSize];
        FillAad(aad, frame[..SpiLen], seqNum);

        using var rentScope = RentedArray<byte>.Create(cipherLen, out var plainText);
        try
        {
            _aesGcmIn.Decrypt(nonce, frame.Slice(GcmPayloadOffset, cipherLen),
                frame.Slice(GcmPayloadOffset + cipherLen, GcmTagLen), aad, plainText);
        }
        catch (CryptographicException)
        {
            Interlocked.Increment(ref InDecryptFail);
            _logger.LogWarning("ESP IN: GCM tag mismatch SeqNum={Seq} — discarded", seqNum);
            return null!;
        }

        return StripTrailer(plainText)!;
    }

    // Nonce (RFC 4106 §4) = 4-byte salt from the key material | 8-byte explicit IV of the packet.
    private static void BuildNonce(Span<byte> nonce, ReadOnlySpan<byte> salt, ReadOnlySpan<byte> iv)
    {
        salt.CopyTo(nonce);
        iv.CopyTo(nonce[AesGcm16.SaltSizeBytes..]);
    }

    // AAD (RFC 4106 §5) = SPI(4) + SeqNum(4) only; the 8-byte per-packet IV is deliberately excluded
    private static void FillAad(Span<byte> aad, ReadOnlySpan<byte> spi, uint sequenceNumber)
    {
        // aad must be at least 8 bytes, and spi exactly 4, or the sequence number write would
        // overlap.
        spi.CopyTo(aad);
        BinaryPrimitives.WriteUInt32BigEndian(aad[4..], sequenceNumber);
    }

    public override void Dispose()
    {
        _aesGcmOut.Dispose();
        _aesGcmIn.Dispose();
    }
}
