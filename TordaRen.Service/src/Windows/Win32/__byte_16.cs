using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Windows.Win32;

/// <summary>
/// Represents an unmanaged array with 16 elements.
/// </summary>
[global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1707:IdentifiersShouldNotContainUnderscores")]
[global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")]
internal struct __byte_16
{
    /// <summary>
    /// The length of the fixed size array.
    /// </summary>
    private const int SpanLength = 16;
    /// <summary>
    /// The spans span 16 bytes from FixedElementField. They stay in bounds only because
    /// FixedBuffer's declared Size of 16 gives this field 16 bytes of storage.
    /// </summary>
    internal FixedBuffer Value;

    /// <summary>
    /// Gets the number of elements in the array.
    /// </summary>
    internal readonly int Length => SpanLength;

    /// <summary>
    /// Gets the array as a span.
    /// </summary>
    [UnscopedRef]
    internal Span<byte> AsSpan() => global::System.Runtime.InteropServices.MemoryMarshal.CreateSpan(ref Value.FixedElementField, SpanLength);
    /// <summary>
    /// Gets the array as a read-only span.
    /// </summary>
    [UnscopedRef]
    internal readonly ReadOnlySpan<byte> AsReadOnlySpan() => global::System.Runtime.InteropServices.MemoryMarshal.CreateReadOnlySpan(ref global::System.Runtime.CompilerServices.Unsafe.AsRef(in Value.FixedElementField), SpanLength);

    /// <summary>
    /// Checks whether the unmanaged data equals that of a managed one.
    /// </summary>
    /// <param name="value">The managed value.</param>
    /// <returns><see langword="true"/> if the data is identical; otherwise <see langword="false"/>.</returns>
    internal readonly bool Equals(ReadOnlySpan<byte> value) => AsReadOnlySpan().SequenceEqual(value);

    /// <summary>
    /// Performs an implicit conversion from <see cref="ReadOnlySpan{Byte}"/> to a <see langword="__byte_16"/>.
    /// </summary>
    /// <param name="value">The <see cref="ReadOnlySpan{Byte}"/> with data to initialize the first 16 elements.</param>
    /// <returns>The initialized <see langword="__byte_16"/>.</returns>
    /// <exception cref="ArgumentException">If the input <paramref name="value"/> length exceeds 16 elements.</exception>
    public static implicit operator __byte_16(ReadOnlySpan<byte> value)
    {
        __byte_16 buffer = default;
        // CopyTo throws ArgumentException when the input is longer than 16 bytes, so no slicing
        // below ever runs with a remainder above 16.
        value.CopyTo(buffer.AsSpan());
        int remainder = value.Length;
        // Zeroes every byte past the copied input. For a 10-byte input, bytes 0 to 9 come from the
        // input and Slice(10, 6) clears bytes 10 to 15. An empty input clears all 16.
        buffer.AsSpan().Slice(remainder, SpanLength - remainder).Clear();
        return buffer;
    }

    /// <summary>
    /// The inline array data.
    /// </summary>
    [UnsafeValueType]
    [StructLayout(LayoutKind.Sequential, Size = SpanLength)]
    public struct FixedBuffer
    {
        /// <summary>
        /// The fixed length inline array.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")]
        public byte FixedElementField;
    }
}
