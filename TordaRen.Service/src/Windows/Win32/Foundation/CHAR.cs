namespace Windows.Win32.Foundation;
/// <summary>Represents a Win32 CHAR.</summary>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.275+02bc0c298e.RR")]
[global::System.Diagnostics.DebuggerDisplay("{Value}")]
internal readonly struct CHAR : global::System.IEquatable<CHAR>
{
	/// <summary>
	/// A signed 8-bit character; bytes of 0x80 and above are stored as negative values.
	/// </summary>
	internal readonly sbyte Value;

	/// <inheritdoc cref="CHAR(sbyte)" />
	internal CHAR(sbyte value)
	{
		// Wraps the raw sbyte without any conversion to a code page or to Unicode.
		Value = value;
	}

	/// <inheritdoc cref="CHAR(sbyte)" />
	public static implicit operator sbyte(CHAR value)
	{
		return value.Value;
	}

	/// <inheritdoc cref="CHAR(sbyte)" />
	public static explicit operator CHAR(sbyte value)
	{
		// Explicit, so a plain sbyte has to be wrapped on purpose.
		return new CHAR(value);
	}

	/// <summary>Determines whether two specified instances are equal.</summary>
	/// <param name="left">The first instance to compare.</param>
	/// <param name="right">The second instance to compare.</param>
	/// <returns><c>true</c> if <paramref name="left" /> and <paramref name="right" /> represent the same value; otherwise, <c>false</c>.</returns>
	public static bool operator ==(CHAR left, CHAR right)
	{
		// Compares raw values only; there is no case folding and no text comparison.
		return left.Value == right.Value;
	}

	/// <summary>Determines whether two specified instances are not equal.</summary>
	/// <param name="left">The first instance to compare.</param>
	/// <param name="right">The second instance to compare.</param>
	/// <returns><c>true</c> if <paramref name="left" /> and <paramref name="right" /> do not represent the same value; otherwise, <c>false</c>.</returns>
	public static bool operator !=(CHAR left, CHAR right)
	{
		return !(left == right);
	}

	/// <inheritdoc/>
	public bool Equals(CHAR other)
	{
		return Value == other.Value;
	}

	/// <inheritdoc/>
	public override bool Equals(object obj)
	{
		if (obj is CHAR right)
		{
			return Equals(right);
		}
		return false;
	}

	/// <inheritdoc/>
	public override int GetHashCode()
	{
		return Value.GetHashCode();
	}

	/// <inheritdoc/>
	public override string ToString()
	{
		// Because the value is signed, hex formatting of a negative number follows sbyte
		// formatting rules.
		return $"0x{Value:x}";
	}
}
