using System.Buffers.Binary;
using System.Security.Cryptography;
using TordaRen.IpSec.Constants;

namespace TordaRen.IpSec.Ike.Init;

public sealed partial class IkeSa
{
    private const int SkIvLength = 16;
    private const int SkIcvLength = 16;

    /// <summary>
    /// IV + ciphertext + ICV for <paramref name="innerLength"/> bytes of payloads: the plaintext gets zero
    /// padding and a Pad Length byte up to whole AES blocks (RFC 7296 §3.14).
    /// </summary>
    internal static int SealedLength(int innerLength) => SkIvLength + PaddedLength(innerLength) + SkIcvLength;

    /// <summary>
    /// Encrypts <paramref name="inner"/> into <paramref name="message"/> at <paramref name="ivOffset"/> (a fresh IV,
    /// then the ciphertext), and writes as the last 16 bytes the SK_ai ICV over everything before them.
    /// </summary>
    internal void Seal(ReadOnlySpan<byte> inner, Span<byte> message, int ivOffset)
    {
        var paddedLength = PaddedLength(inner.Length);
        var iv = message.Slice(ivOffset, SkIvLength);
        RandomNumberGenerator.Fill(iv);

        using (RentedArray<byte>.Create(paddedLength, out var plain))
        {
            inner.CopyTo(plain);
            plain[inner.Length..^1].Clear();
            plain[^1] = (byte)(paddedLength - inner.Length - 1);
            Encrypt(iv, plain, message.Slice(ivOffset + SkIvLength, paddedLength));
        }

        GetAiHash(message[..^SkIcvLength], message[^SkIcvLength..]);
    }

    /// <summary>
    /// The SK payload (generic header, IV, ciphertext, ICV) for a message whose IKE header is
    /// <paramref name="header"/>; the ICV covers that header too.
    /// </summary>
    private byte[] EncryptSk(ReadOnlySpan<byte> inner, ReadOnlySpan<byte> header, PayloadType firstInnerType)
    {
        var payloadLength = 4 + SealedLength(inner.Length);
        var message = new byte[header.Length + payloadLength];
        header.CopyTo(message);
        message[header.Length] = (byte)firstInnerType;
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(header.Length + 2), (ushort)payloadLength);

        Seal(inner, message, header.Length + 4);
        return message[header.Length..];
    }

    private static int PaddedLength(int innerLength) => (innerLength + 1 + 15) / 16 * 16;
}
