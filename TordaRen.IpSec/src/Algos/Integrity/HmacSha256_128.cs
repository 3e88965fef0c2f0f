using System.Security.Cryptography;
using TordaRen.IpSec.Constants;

namespace TordaRen.IpSec.Algos.Integrity;

/// <summary>
/// Integrity value calculated with HMAC-SHA2-256 keyed by a 32-byte key.
/// The length of the Integrity Value is 128 bits. Keys must be 32 bytes long, created by pseudorandom function.
/// </summary>
public class HmacSha256_128 : IDisposable
{
    public const IntegrityAlgorithm IntegrityAlgorithm = Integrity.IntegrityAlgorithm.HmacSha2_256_128;
    public const int IcvLength = 16;
    public const int KeyLength = 32;

    private readonly HMACSHA256 _hmac;

    public HmacSha256_128(ReadOnlySpan<byte> key) => _hmac = new HMACSHA256(key.ToArray());

    public void GetHash(ReadOnlySpan<byte> data, Span<byte> destination)
    {
        // Sized with KeyLength because the HMAC-SHA256 output is also 32 bytes.
        Span<byte> mac = stackalloc byte[KeyLength];
        _hmac.TryComputeHash(data, mac, out _);
        // Only the first 16 bytes (128 bits) are kept, so destination needs at least 16.
        mac[..IcvLength].CopyTo(destination);
    }

    public void Dispose() => _hmac.Dispose();
}
