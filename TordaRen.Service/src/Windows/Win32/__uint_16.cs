/*
 * Stores sixteen uints inline and exposes them as spans. It compares them with a span and builds
 * an instance from a span of up to sixteen values, zeroing the rest.
 */
namespace Windows.Win32;
internal unsafe struct __uint_16
{
    private const int SpanLength = 16;
    internal __uint_16.h Value;
    internal readonly int Length => __uint_16.SpanLength;

    [global::System.Diagnostics.CodeAnalysis.UnscopedRef]
    internal global::System.Span<uint> AsSpan() => global::System.Runtime.InteropServices.MemoryMarshal.CreateSpan<uint>(ref this.Value.FixedElementField, __uint_16.SpanLength);

    [global::System.Diagnostics.CodeAnalysis.UnscopedRef]
    internal readonly global::System.ReadOnlySpan<uint> AsReadOnlySpan() => global::System.Runtime.InteropServices.MemoryMarshal.CreateReadOnlySpan<uint>(in global::System.Runtime.CompilerServices.Unsafe.AsRef<uint>(in this.Value.FixedElementField), __uint_16.SpanLength);

    /// <summary>
    /// SequenceEqual also compares lengths, so only a span of exactly sixteen matching values is
    /// equal.
    /// </summary>
    internal readonly bool Equals(global::System.ReadOnlySpan<uint> value) => global::System.MemoryExtensions.SequenceEqual(this.AsReadOnlySpan(), value);
    public static implicit operator __uint_16(global::System.ReadOnlySpan<uint> value)
    {
        __uint_16 result;
        // The fields start uninitialized here. The copy and the tail clear below together write
        // every element, so none keeps stale data. A span longer than sixteen makes CopyTo throw.
        global::System.Runtime.CompilerServices.Unsafe.SkipInit(out result);
        value.CopyTo(result.AsSpan());
        int length = value.Length;
        global::System.Span<uint> span = result.AsSpan();
        // For a 5-element span, this slices elements 5 through 15 (eleven values) and clears them.
        span = span.Slice(length, __uint_16.SpanLength - length);
        span.Clear();
        return result;
    }

    /// <summary>
    /// 64 bytes holds sixteen 4-byte uints. FixedElementField is only the first of them, and AsSpan
    /// reaches the rest through this size.
    /// </summary>
    [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Sequential, Size = 64)]
    [global::System.Runtime.CompilerServices.UnsafeValueType]
    public struct h
    {
        public uint FixedElementField;
    }
}
