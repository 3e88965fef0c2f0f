namespace Windows.Win32.Foundation;
/// <summary>
/// Represents a pointer to a null-terminated string of 16-bit Unicode characters.
/// </summary>
/// <remarks>
/// <para>This type is a strongly typed wrapper around a character pointer. It provides helper properties for ease of use without requiring a cast to a <see cref="string" />.</para>
/// <para>For more info, see the documentation of <see cref="PWSTR" />.</para>
/// </remarks>
#pragma warning disable CS0660, CS0661
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.275+02bc0c298e.RR")]
[global::System.Diagnostics.DebuggerDisplay("{DebuggerDisplay,nq}")]
internal readonly unsafe struct PWSTR : global::System.IEquatable<PWSTR>
{
	/// <summary>
	/// A pointer to a null-terminated string of 16-bit Unicode characters.
	/// </summary>
	internal readonly char* Value;

	/// <summary>Initializes a new instance of <see cref="PWSTR" />.</summary>
	/// <param name="value">A pointer to a null-terminated string of 16-bit Unicode characters.</param>
	internal PWSTR(char* value)
	{
		Value = value;
	}

	/// <summary>Initializes a new instance of <see cref="PWSTR" />.</summary>
	/// <param name="value">A pointer to a null-terminated string of 16-bit Unicode characters.</param>
	internal PWSTR(nint value)
		: this((char*)value)
	{
	}

	/// <summary>Converts a <see cref="PWSTR" /> to a char*.</summary>
	/// <param name="value">The <see cref="PWSTR" /> to convert.</param>
	/// <returns>The handle as a char*.</returns>
	public static implicit operator char*(PWSTR value)
	{
		// This conversion is implicit, unlike PCWSTR's explicit one, because writable memory can
		// be handed on wherever char* is expected.
		return value.Value;
	}

	/// <summary>Converts a char* to a <see cref="PWSTR" />.</summary>
	/// <param name="value">The char* to convert.</param>
	/// <returns>The char* as a <see cref="PWSTR" />.</returns>
	public static implicit operator PWSTR(char* value)
	{
		return new PWSTR(value);
	}

	/// <summary>Determines whether two specified instances of <see cref="PWSTR" /> are equal.</summary>
	/// <param name="left">The first <see cref="PWSTR" />.</param>
	/// <param name="right">The second <see cref="PWSTR" />.</param>
	/// <returns><see langword="true" /> if left and right are equal; otherwise, <see langword="false" />.</returns>
	public static bool operator ==(PWSTR left, PWSTR right)
	{
		// Compares addresses only; the contents of the strings are never looked at.
		return (nint)left.Value == (nint)right.Value;
	}

	/// <summary>Determines whether two specified instances of <see cref="PWSTR" /> are not equal.</summary>
	/// <param name="left"> The first <see cref="PWSTR" />.</param>
	/// <param name="right"> The second <see cref="PWSTR" />.</param>
	/// <returns><see langword="true" /> if left and right are not equal; otherwise, <see langword="false" />.</returns>
	public static bool operator !=(PWSTR left, PWSTR right)
	{
		return !(left == right);
	}

	/// <inheritdoc />
	public bool Equals(PWSTR other)
	{
		return (nint)Value == (nint)other.Value;
	}

	/// <inheritdoc />
	public override bool Equals(object obj)
	{
		if (obj is PWSTR right)
		{
			return Equals(right);
		}
		return false;
	}

	/// <inheritdoc />
	public override int GetHashCode()
	{
		// The address truncated to int, matching the hash that PCWSTR uses.
		return (int)Value;
	}

	/// <summary>
	/// Returns a string representation of <see cref="Value" />.
	/// </summary>
	/// <returns>A string representation of <see cref="Value" />.</returns>
	/// <remarks>If <see cref="Value" /> is <see langword="null" />, <see langword="null" /> is returned.</remarks>
	public override string ToString()
	{
		// Delegates to PCWSTR, so a null pointer gives null instead of an empty string.
		return new PCWSTR(Value).ToString();
	}

	/// <summary>
	/// Converts a <see cref="PWSTR" /> to a <see cref="PCWSTR" />.
	/// </summary>
	/// <param name="value">The <see cref="PWSTR" /> to convert.</param>
	/// <returns>The <see cref="PWSTR" /> as a <see cref="PCWSTR" />.</returns>
	public static implicit operator PCWSTR(PWSTR value)
	{
		// Going from writable to read-only is always allowed, so this conversion is implicit.
		return new PCWSTR(value.Value);
	}

	/// <summary>
	/// Gets the length of the string in characters, not including the terminating null.
	/// </summary>
	internal int Length => new PCWSTR(Value).Length;

	/// <summary>
	/// Returns a span representation of <see cref="PWSTR" />.
	/// </summary>
	/// <returns>
	/// A span representation of <see cref="PWSTR" />
	/// </returns>
	/// <remarks>If <see cref="Value" /> is <see langword="null" />, an empty span is returned.</remarks>
	internal global::System.Span<char> AsSpan()
	{
		if (Value is not null)
		{
			// Writable span over native memory; writes change the native string. The terminator
			// lies outside the span.
			return new global::System.Span<char>((void*)Value, Length);
		}
		return default(global::System.Span<char>);
	}

	private string DebuggerDisplay => ToString();
}
