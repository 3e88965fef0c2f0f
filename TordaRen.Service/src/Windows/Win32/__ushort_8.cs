/*
 * Stores eight ushorts inline and exposes them as spans. It compares them with a span and builds
 * an instance from a span of up to eight values, zeroing the rest.
 */
namespace Windows.Win32;
internal unsafe struct __ushort_8
{
    private const int SpanLength = 8;
    internal __ushort_8.i Value;
    internal readonly int Length => 8;

    [global::System.Diagnostics.CodeAnalysis.UnscopedRef]
    internal global::System.Span<ushort> AsSpan() => global::System.Runtime.InteropServices.MemoryMarshal.CreateSpan<ushort>(ref this.Value.FixedElementField, 8);

    [global::System.Diagnostics.CodeAnalysis.UnscopedRef]
    internal readonly global::System.ReadOnlySpan<ushort> AsReadOnlySpan() => global::System.Runtime.InteropServices.MemoryMarshal.CreateReadOnlySpan<ushort>(in global::System.Runtime.CompilerServices.Unsafe.AsRef<ushort>(in this.Value.FixedElementField), 8);

    /// <summary>
    /// Lengths are compared too, so a span shorter than eight is never equal.
    /// </summary>
    internal readonly bool Equals(global::System.ReadOnlySpan<ushort> value) => global::System.MemoryExtensions.SequenceEqual(this.AsReadOnlySpan(), value);
    public static implicit operator __ushort_8(global::System.ReadOnlySpan<ushort> value)
    {
        __ushort_8 result;
        // Skipping zero-initialization works only because the copy and the clear together write
        // all eight elements. More than eight input values make CopyTo throw.
        global::System.Runtime.CompilerServices.Unsafe.SkipInit(out result);
        value.CopyTo(result.AsSpan());
        int length = value.Length;
        global::System.Span<ushort> span = result.AsSpan();
        // For 3 input values this clears elements 3 through 7; for 8 values it clears an empty
        // slice.
        span = span.Slice(length, 8 - length);
        span.Clear();
        return result;
    }

    /// <summary>
    /// 16 bytes holds eight 2-byte ushorts, starting at FixedElementField.
    /// </summary>
    [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Sequential, Size = 16)]
    [global::System.Runtime.CompilerServices.UnsafeValueType]
    public struct i
    {
        public ushort FixedElementField;
    }
}
