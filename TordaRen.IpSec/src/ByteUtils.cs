namespace TordaRen.IpSec;

/// <summary>
/// Joins byte sequences in order, into a new array or into a destination of exactly their summed length.
/// </summary>
public static class ByteUtils
{
    public static byte[] Concat(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b, ReadOnlySpan<byte> c)
    {
        var result = new byte[a.Length + b.Length + c.Length];
        ConcatTo(a, b, c, result);
        return result;
    }

    public static void ConcatTo(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b, Span<byte> destination)
    {
        EnsureLength(a.Length + b.Length, destination);
        a.CopyTo(destination);
        b.CopyTo(destination[a.Length..]);
    }

    public static void ConcatTo(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b, ReadOnlySpan<byte> c, Span<byte> destination)
    {
        EnsureLength(a.Length + b.Length + c.Length, destination);
        a.CopyTo(destination);
        b.CopyTo(destination[a.Length..]);
        c.CopyTo(destination[(a.Length + b.Length)..]);
    }

    public static void ConcatTo(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b, ReadOnlySpan<byte> c, ReadOnlySpan<byte> d, Span<byte> destination)
    {
        EnsureLength(a.Length + b.Length + c.Length + d.Length, destination);
        a.CopyTo(destination);
        b.CopyTo(destination[a.Length..]);
        c.CopyTo(destination[(a.Length + b.Length)..]);
        d.CopyTo(destination[(a.Length + b.Length + c.Length)..]);
    }

    private static void EnsureLength(int length, Span<byte> destination)
    {
        if (destination.Length != length)
            throw new ArgumentException($"Destination holds {destination.Length} bytes, the parts {length}.", nameof(destination));
    }
}
