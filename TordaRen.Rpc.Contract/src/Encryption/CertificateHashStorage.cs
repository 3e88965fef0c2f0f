/*
 * Keeps certificate hashes in a concurrent bag and adds a hash only when no stored hash already
 * matches it under IsEqual.
 */
using System.Collections.Concurrent;
using TordaRen.Rpc.Contract.Common;

namespace TordaRen.Rpc.Contract.Encryption;

/// <inheritdoc/>
public class CertificateHashStorage : ICertificateHashStorage
{
    private readonly ConcurrentBag<byte[]> _hashes = [];
    
    /// <inheritdoc/>
    public HashSet<byte[]> Hashes
    {
        get
        {
            // Builds a new set from the bag on every read. HashSet<byte[]> compares arrays by
            // reference, so hashes with equal contents are not merged.
            HashSet<byte[]> hashes = new();
            foreach (var hash in _hashes)
                hashes.Add(hash);
            return hashes;
        }
    }

    /// <inheritdoc/>
    public void Add(byte[] certificateHash)
    {
        if (Contains(certificateHash))
            return;

        _hashes.Add(certificateHash);
    }
    
    /// <inheritdoc/>
    public bool Contains(byte[] otherCertHash)
    {
        // Two null hashes count as a match, a null never matches a non-null hash, and all other
        // pairs are compared with IsEqual.
        return Hashes.Any(hash => (hash == null && otherCertHash == null) || (hash != null && otherCertHash != null && hash.IsEqual(otherCertHash)));
    }
}
