using System.Collections.Generic;
using TordaRen.IpSec.Constants;

namespace TordaRen.IpSec.Ike.Payloads;

/// <summary>
/// Collects SKF fragments of a single logical message (IKE_SA_INIT or
/// IKE_AUTH) and reassembles the inner plaintext in fragment-number order.
/// Caller is responsible for decryption of each fragment before calling
/// <see cref="Add"/> — this class is pure concatenation + type tracking.
/// </summary>
public sealed class IkeFragmentAccumulator
{
    private readonly Dictionary<int, byte[]> _fragments = new();
    private int _total;
    private PayloadType _firstType;

    public void Add(SkfFragmentPayload frag)
    {
        // A repeated fragment number replaces the stored plaintext, so duplicates never inflate
        // the count.
        _fragments[frag.Header.FragmentNumber] = frag.Plaintext;
        // A zero total leaves the last known total in place rather than clearing it.
        if (frag.Header.TotalFragments > 0)
            _total = frag.Header.TotalFragments;
        if (frag.Header.FragmentNumber == 1)
            _firstType = frag.Header.NextPayload;
    }

    /// <summary>
    /// Counts fragments without checking their numbers, so this can be true while one in 1.._total
    /// is missing; Reassemble then throws.
    /// </summary>
    public bool IsComplete => _total > 0 && _fragments.Count >= _total;

    public (byte[] InnerPlaintext, PayloadType FirstInnerType) Reassemble()
    {
        // SKF-fragment 1 declares the inner payload chain start (for example
        // SA or CP), not the outer Encrypted payload. Reassembly is a pure
        // concatenation of the inner plaintext in fragment-number order.
        int total = 0;
        // First pass both checks that every fragment exists and sizes the output buffer; numbers
        // outside 1.._total are never copied.
        for (int i = 1; i <= _total; i++)
        {
            if (!_fragments.TryGetValue(i, out var f))
                throw new System.IO.InvalidDataException($"Missing fragment {i} of {_total}");
            total += f.Length;
        }

        var buf = new byte[total];
        int pos = 0;
        for (int i = 1; i <= _total; i++)
        {
            var f = _fragments[i];
            f.CopyTo(buf, pos);
            pos += f.Length;
        }
        return (buf, _firstType);
    }
}
