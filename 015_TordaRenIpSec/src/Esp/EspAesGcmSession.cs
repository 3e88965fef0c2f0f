using TordaRen.IpSec.Algos.Encryption;
using TordaRen.IpSec.Ike.Auth.Keys;
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace TordaRen.IpSec.Esp;

/// <summary>
/// Outgoing ESP with AES-GCM; needs only 4-byte alignment, and the tag serves as the ICV.
/// </summary>
internal sealed class EspAesGcmSession : EspSession
{
    // Offset where encrypted payload begins in the output buffer.
    // Derived from: SPI(4) + SeqNum(4) + explicit IV(8) = 16 bytes; the ICV follows the ciphertext.
    private const int GcmPayloadOffset = 16;

    // RFC4303 §2.4: payload must be padded to 4-byte alignment
    private const int GcmBlockAlignment = 4;
    private const int GcmTagLen = AesGcm16.TagSizeBytes;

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
