/*
 * Gives indexed and span access to a run of unmanaged elements that starts at e0 and continues
 * past the struct's end into the enclosing buffer.
 */
namespace Windows.Win32;
internal struct VariableLengthInlineArray<T> where T : unmanaged
{
	internal T e0;

	internal unsafe ref T this[int index]
	{
		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		[global::System.Diagnostics.CodeAnalysis.UnscopedRef]
		get
		{
			// No bounds check is made, so index must stay below the count stored beside the array,
			// such as NumEntries.
			return ref global::System.Runtime.CompilerServices.Unsafe.Add(ref e0, index);
		}
	}

	[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
	[global::System.Diagnostics.CodeAnalysis.UnscopedRef]
	internal global::System.Span<T> AsSpan(int length)
	{
		// The length is used as given, so it must not exceed the number of rows actually present
		// in the buffer.
		return global::System.Runtime.InteropServices.MemoryMarshal.CreateSpan(ref e0, length);
	}
}
