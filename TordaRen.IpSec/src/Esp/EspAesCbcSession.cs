using TordaRen.IpSec.Algos.Encryption;
using TordaRen.IpSec.Algos.Integrity;
using TordaRen.IpSec.Ike.Auth.Keys;
using System.Buffers.Binary;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;

namespace TordaRen.IpSec.Esp;

/// <summary>
/// ESP with AES-CBC and HMAC-SHA-256 truncated to 16 bytes; the base class gets 16 as
/// block alignment and header plus ICV overhead.
/// </summary>
internal sealed class EspAesCbcSession : EspSession
{
    // Explicit per-packet IV length for AES-CBC (RFC 4303 §2.3); also the truncated ICV length
    private const int CbcIvLen = 16;

    // Offset where encrypted payload begins in the output buffer.
    // Derived from: SPI(4) + SeqNum(4) + IV(16) = 24 bytes; the ICV is appended after the ciphertext.
    private const int CbcPayloadOffset = 24;

    private readonly Microsoft.Extensions.Logging.ILogger _logger;

    private readonly AesCbc _aesCbcOut;
    private readonly AesCbc _aesCbcIn;
    private readonly HmacSha256_128 _hmacCbcOut;
    private readonly HmacSha256_128 _hmacCbcIn;

    protected override string SessionName => "CBC";

    internal EspAesCbcSession(CbcChildSaKeys keys, Microsoft.Extensions.Logging.ILogger logger)
        : base(keys.RemoteSpi, CbcIvLen, CbcPayloadOffset + CbcIvLen, logger)
    {
        _logger = logger;
        _aesCbcOut = new AesCbc(keys.EncKeyOut);
        _aesCbcIn = new AesCbc(keys.EncKeyIn);
        _hmacCbcOut = new HmacSha256_128(keys.IntegKeyOut);
        _hmacCbcIn = new HmacSha256_128(keys.IntegKeyIn);
    }

    protected override byte[] Encrypt(ReadOnlySpan<byte> plainText, uint seqNum)
    {
        Span<byte> iv = stackalloc byte[CbcIvLen];
        RandomNumberGenerator.Fill(iv);

        // SPI(4) + seq(4) + IV(16) + ciphertext + 16-byte ICV; plainText must already be padded to
        // a 16-byte multiple.
        var output = new byte[CbcPayloadOffset + plainText.Length + CbcIvLen];

        RemoteEspSpi.CopyTo(output, 0);
        BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(4), seqNum);
        iv.CopyTo(output.AsSpan(8));

        // Ciphertext is expected to match plaintext length, since no padding is added here.
        _aesCbcOut.Encrypt(iv, plainText, output.AsSpan(CbcPayloadOffset));

        Span<byte> hash = stackalloc byte[CbcIvLen];
        // ICV covers SPI, sequence number, IV and ciphertext (encrypt-then-MAC), so it must be
        // computed after encryption.
        _hmacCbcOut.GetHash(output.AsSpan(0, CbcPayloadOffset + plainText.Length), hash);
        hash.CopyTo(output.AsSpan(CbcPayloadOffset + plainText.Length));

        return output;
    }

    protected override byte[] Decrypt(ReadOnlySpan<byte> frame, uint seqNum)
    {
        // SPI(4) + seq(4) + IV(16) + ciphertext + 16-byte ICV; the ciphertext is whole blocks.
        var cipherLen = frame.Length - CbcPayloadOffset - CbcIvLen;
        if (cipherLen <= 0 || cipherLen % CbcIvLen != 0)
        {
            Interlocked.Increment(ref InDecryptFail);
            _logger.LogWarning("ESP IN: CBC ciphertext length {L} is not whole blocks — discarded", cipherLen);
            return null!;
        }

        // Encrypt-then-MAC: the ICV is checked over SPI..ciphertext before anything is decrypted.
        Span<byte> icv = stackalloc byte[CbcIvLen];
        _hmacCbcIn.GetHash(frame[..(CbcPayloadOffset + cipherLen)], icv);
        if (!CryptographicOperations.FixedTimeEquals(icv, frame.Slice(CbcPayloadOffset + cipherLen, CbcIvLen)))
        {
            Interlocked.Increment(ref InDecryptFail);
            _logger.LogWarning("ESP IN: CBC ICV mismatch SeqNum={Seq} — discarded", seqNum);
            return null!;
        }

        using var rentScope = RentedArray<byte>.Create(cipherLen, out var plainText);
        _aesCbcIn.Decrypt(frame.Slice(EspHeaderSize, CbcIvLen), frame.Slice(CbcPayloadOffset, cipherLen), plainText);
        return StripTrailer(plainText)!;
    }

    public override void Dispose()
    {
        _aesCbcOut.Dispose();
        _aesCbcIn.Dispose();
        _hmacCbcOut.Dispose();
        _hmacCbcIn.Dispose();
    }
}
