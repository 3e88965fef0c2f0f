/*
 * Builds and reads key exchange payload bodies: a 2-byte DH group number, two reserved zero bytes,
 * then the public key.
 */
using System.Buffers.Binary;

namespace TordaRen.IpSec.Ike.Payloads;

//https://datatracker.ietf.org/doc/html/rfc5996#section-3.4
internal static class KePayload
{
    private const int HeaderSize = 4;

    public static byte[] Build(ushort dhGroup, ReadOnlySpan<byte> dhPublicKey)
    {
        var data = new byte[HeaderSize + dhPublicKey.Length];
        // Reserved bytes [2..3] remain 0
        BinaryPrimitives.WriteUInt16BigEndian(data, dhGroup);
        dhPublicKey.CopyTo(data.AsSpan(HeaderSize));

        return data;
    }
    public static ReadOnlySpan<byte> GetKeyData(ReadOnlySpan<byte> data) => data[HeaderSize..];
    /// <summary>
    /// Check with this first, because the readers assume the 4-byte header is present, and this
    /// also requires at least minKeyBytes of key.
    /// </summary>
    public static bool IsValidKeyData(ReadOnlySpan<byte> data, int minKeyBytes) => data.Length >= HeaderSize + minKeyBytes;
    public static ushort GetDhGroup(ReadOnlySpan<byte> data) => BinaryPrimitives.ReadUInt16BigEndian(data);
}
