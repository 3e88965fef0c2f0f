/*
 * Implements the IKEv2 pseudorandom function as HMAC-SHA-256, plus prf+, which expands it into key
 * material of any requested length by chaining HMAC blocks.
 */
using System.Security.Cryptography;
using TordaRen.IpSec.Constants;

namespace TordaRen.IpSec.Algos.Prf;

/// <summary>
/// PRF function based on HMAC-SHA2-256. This algorithm creates a 32-byte pseudorandom value using the PRF and key announced
/// in the "PRF" transform and key as arguments.
/// </summary>
public static class PrfHmacSha256
{
    public const PrfAlgorithm Algorithm = PrfAlgorithm.HmacSha2_256;
    public const int OutputSize = 32;

    public static void Prf(ReadOnlySpan<byte> key, ReadOnlySpan<byte> source, Span<byte> destination) =>
        HMACSHA256.TryHashData(key, source, destination, out _);

    /// <summary>
    /// Builds T1 = prf(K, S | 0x01), then each Tn = prf(K, Tn-1 | S | n); an 80-byte destination
    /// takes three blocks, and the last one contributes only 16 bytes.
    /// </summary>
    public static void PrfPlus(ReadOnlySpan<byte> key, ReadOnlySpan<byte> seed, Span<byte> destination)
    {
        Span<byte> localHash = stackalloc byte[OutputSize];

        using var rentScope = RentedArray<byte>.Create(OutputSize + seed.Length + 1, out var message);

        var destIndex = 0;
        var msgIndex = 0;
        byte iter = 1;
        try
        {
            while (destIndex < destination.Length)
            {
                seed.CopyTo(message[msgIndex..]);
                message[msgIndex + seed.Length] = iter++;

                Prf(key, message[..(msgIndex + seed.Length + 1)], localHash);
                // From the second round on, the previous 32-byte block fills the start of the
                // message, so the seed is written after it.
                msgIndex = OutputSize;

                var bytesRemain = Math.Min(msgIndex, destination.Length - destIndex);
                localHash[..bytesRemain].CopyTo(destination[destIndex..]);
                destIndex += bytesRemain;

                localHash.CopyTo(message);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(localHash);
            CryptographicOperations.ZeroMemory(message);
        }
    }
}
