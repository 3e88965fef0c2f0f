namespace Windows.Win32.Foundation;
/// <summary>
/// Represents a pointer to a constant, null-terminated string of 16-bit Unicode characters that may be null.
/// </summary>
/// <remarks>
/// <para>This type is a strongly typed wrapper around a character pointer. It provides helper properties for ease of use without requiring a cast to a <see cref="string" />.</para>
/// <para>For more info, see the documentation of <see cref="PCWSTR" />.</para>
/// </remarks>
#pragma warning disable CS0660, CS0661
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.275+02bc0c298e.RR")]
[global::System.Diagnostics.DebuggerDisplay("{DebuggerDisplay}")]
internal readonly unsafe struct PCWSTR : global::System.IEquatable<PCWSTR>
{
	/// <summary>
	/// A pointer to a constant, null-terminated string of 16-bit Unicode characters, which may be <see langword="null" />.
	/// </summary>
	internal readonly char* Value;

	/// <summary>Initializes a new instance of <see cref="PCWSTR" />.</summary>
	/// <param name="value">A pointer to a constant, null-terminated string of 16-bit Unicode characters.</param>
	internal PCWSTR(char* value)
	{
		Value = value;
	}

	/// <summary>Converts a PCWSTR to a char*.</summary>
	/// <param name="value">The PCWSTR to convert.</param>
	/// <returns>The handle as a char*.</returns>
	public static explicit operator char*(PCWSTR value)
	{
		return value.Value;
	}

	/// <summary>Converts a char* to a PCWSTR.</summary>
	/// <param name="value">The char* to convert.</param>
	/// <returns>The char* as a PCWSTR.</returns>
	public static implicit operator PCWSTR(char* value)
	{
		return new PCWSTR(value);
	}

	/// <inheritdoc />
	public bool Equals(PCWSTR other)
	{
		// Equality compares addresses, not text, so two pointers to identical strings are unequal.
		return (nint)Value == (nint)other.Value;
	}

	/// <inheritdoc />
	public override bool Equals(object obj)
	{
		if (obj is PCWSTR right)
		{
			return Equals(right);
		}
		return false;
	}

	/// <inheritdoc />
	public override int GetHashCode()
	{
		// Truncates the address to 32 bits on 64-bit systems; this is acceptable for hashing
		// because equal pointers still give equal hashes.
		return (int)Value;
	}

	/// <summary>
	/// Gets the number of characters in a string, not including the terminating null character.
	/// </summary>
	internal int Length
	{
		// Walks the memory to the terminator on every call, so the cost grows with the string
		// length and a string with no terminator runs past its buffer.
		get
		{
			char* value = Value;
			// A null pointer counts as an empty string here, although ToString returns null for
			// it.
			if (value is null)
			{
				return 0;
			}

			while (*value != 0)
			{
				value++;
			}
			// The checked cast throws instead of wrapping if the string is longer than
			// int.MaxValue characters.
			return checked((int)(value - Value));
		}
	}

	/// <summary>
	/// Returns a string representation of <see cref="Value" />.
	/// </summary>
	/// <returns>A string representation of <see cref="Value" />.</returns>
	/// <remarks>If <see cref="Value" /> is <see langword="null" />, <see langword="null" /> is returned.</remarks>
	public override string ToString()
	{
		if (Value is not null)
		{
			// Copies the characters into a managed string, so the result stays valid after the
			// native memory is freed.
			return new string(Value);
		}
		return null;
	}

	/// <summary>
	/// Returns a span representation of <see cref="PCWSTR" />.
	/// </summary>
	/// <returns>
	/// A span representation of <see cref="PCWSTR" />.
	/// </returns>
	/// <remarks>If <see cref="Value" /> is <see langword="null" />, an empty span is returned.</remarks>
	internal global::System.ReadOnlySpan<char> AsSpan()
	{
		if (Value is not null)
		{
			// The span points straight at the native memory, so it is only valid while that memory
			// is.
			return new global::System.ReadOnlySpan<char>((void*)Value, Length);
		}
		return default(global::System.ReadOnlySpan<char>);
	}

	private string DebuggerDisplay => ToString();
}
