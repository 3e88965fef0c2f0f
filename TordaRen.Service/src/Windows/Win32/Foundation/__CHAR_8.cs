namespace Windows.Win32.Foundation;
/// <summary>Represents a <see cref="CHAR" />[8].</summary>
internal unsafe struct __CHAR_8
{
	private const int SpanLength = 8;

	internal CHAR _0;

	internal CHAR _1;

	internal CHAR _2;

	internal CHAR _3;

	internal CHAR _4;

	internal CHAR _5;

	internal CHAR _6;

	internal CHAR _7;

	/// <summary>The length of the fixed size array when used as a <see cref="global::System.Span{T}" />.</summary>
	internal readonly int Length => 8;

	/// <summary>Returns a reference to this instance as a <see cref="global::System.Span{T}" />.</summary>
	/// <returns>A reference to this instance as a <see cref="global::System.Span{T}" />.</returns>
	[global::System.Diagnostics.CodeAnalysis.UnscopedRef]
	internal global::System.Span<CHAR> AsSpan() => global::System.Runtime.InteropServices.MemoryMarshal.CreateSpan<CHAR>(ref this._0, 8);

	/// <summary>Returns a reference to this instance as a <see cref="global::System.ReadOnlySpan{T}" />.</summary>
	/// <returns>A reference to this instance as a <see cref="global::System.ReadOnlySpan{T}" />.</returns>
	[global::System.Diagnostics.CodeAnalysis.UnscopedRef]
	internal readonly global::System.ReadOnlySpan<CHAR> AsReadOnlySpan() => global::System.Runtime.InteropServices.MemoryMarshal.CreateReadOnlySpan<CHAR>(in global::System.Runtime.CompilerServices.Unsafe.AsRef<CHAR>(in this._0), 8);

	/// <summary>Creates a new <see cref="__CHAR_8" /> instance from a <see cref="global::System.ReadOnlySpan{T}" />.</summary>
	/// <param name="value">
	/// The source span.
	/// If smaller than <see cref="SpanLength" />, the rest are initialized to their default value.
	/// </param>
	/// <returns>The newly created instance.</returns>
	public static implicit operator __CHAR_8(global::System.ReadOnlySpan<CHAR> value)
	{
		// Unlike the uint and ushort forms, this one zero-initialises the result first, so the
		// later clear does nothing extra here.
		__CHAR_8 result = default(__CHAR_8);
		value.CopyTo(result.AsSpan());

		int length = value.Length;
		global::System.Span<CHAR> span = result.AsSpan();
		// Inputs longer than 8 throw in CopyTo; a 6-element input clears slots 6 and 7.
		span = span.Slice(length, 8 - length);
		span.Clear();
		return result;
	}
}
