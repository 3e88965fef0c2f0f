/*
 * Computes a 20-byte SHA-1 digest of the input into a caller-supplied buffer.
 */
using System.Security.Cryptography;

namespace TordaRen.IpSec.Algos;

internal static class Sha1
{
    public const int HashSizeInBytes = 20;

    public static void GetHash(ReadOnlySpan<byte> data, Span<byte> destination) =>
        SHA1.HashData(data, destination);
}
