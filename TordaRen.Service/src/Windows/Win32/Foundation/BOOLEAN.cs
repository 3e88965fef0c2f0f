namespace Windows.Win32.Foundation;
/// <summary>Represents a Win32 BOOLEAN.</summary>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.275+02bc0c298e.RR")]
[global::System.Diagnostics.DebuggerDisplay("{Value}")]
internal readonly struct BOOLEAN : global::System.IEquatable<BOOLEAN>
{
	/// <summary>
	/// Raw byte kept as is, so any nonzero value from native code is preserved rather than folded
	/// to 1.
	/// </summary>
	internal readonly byte Value;

	/// <inheritdoc cref="BOOLEAN(bool)" />
	internal BOOLEAN(byte value)
	{
		// No normalisation here; a byte of 0x80 stays 0x80.
		Value = value;
	}

	/// <inheritdoc cref="BOOLEAN(byte)" />
	public static implicit operator byte(BOOLEAN value)
	{
		return value.Value;
	}

	/// <inheritdoc cref="BOOLEAN(byte)" />
	public static explicit operator BOOLEAN(byte value)
	{
		// Explicit so that an arbitrary byte does not silently turn into a BOOLEAN.
		return new BOOLEAN(value);
	}

	/// <summary>Determines whether two specified instances are equal.</summary>
	/// <param name="left">The first instance to compare.</param>
	/// <param name="right">The second instance to compare.</param>
	/// <returns><c>true</c> if <paramref name="left" /> and <paramref name="right" /> represent the same value; otherwise, <c>false</c>.</returns>
	public static bool operator ==(BOOLEAN left, BOOLEAN right)
	{
		// Equality uses the raw byte, so two values that are both true can still compare unequal,
		// for example 1 and 0xFF.
		return left.Value == right.Value;
	}

	/// <summary>Determines whether two specified instances are not equal.</summary>
	/// <param name="left">The first instance to compare.</param>
	/// <param name="right">The second instance to compare.</param>
	/// <returns><c>true</c> if <paramref name="left" /> and <paramref name="right" /> do not represent the same value; otherwise, <c>false</c>.</returns>
	public static bool operator !=(BOOLEAN left, BOOLEAN right)
	{
		return !(left == right);
	}

	/// <inheritdoc/>
	public bool Equals(BOOLEAN other)
	{
		return Value == other.Value;
	}

	/// <inheritdoc/>
	public override bool Equals(object obj)
	{
		if (obj is BOOLEAN right)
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
		// Hex format; a stored 1 prints as 0x1.
		return $"0x{Value:x}";
	}

    /// <param name="value">
    /// Value to convert from. Any value not equal to <see langword="false" />
    /// will produce a <see cref="Value"/> of <c>1</c>
    /// </param>
    /// <inheritdoc cref="BOOLEAN(byte)" />
    internal BOOLEAN(bool value)
    {
        // Converting from bool always stores exactly 0 or 1.
        Value = (byte)(value ? 1 : 0);
    }

    /// <summary>Convert to a <see langword="bool" /> value.</summary>
    /// <returns>
    /// <see langword="false" /> if <see cref="Value" /> is 0.
    /// <see langword="true" /> otherwise.
    /// </returns>
    public static implicit operator bool(BOOLEAN value) => value.Value != 0;

    /// <inheritdoc cref="op_Implicit(BOOLEAN)" />
    /// <returns>
    /// <c>1</c> if <paramref name="value" /> is <see langword="true" />,
    /// <c>0</c> if <paramref name="value" /> is <see langword="false" />.
    /// </returns>
    /// <remarks>
    /// We do not implicitly convert from an <see langword="int"/> to a <see cref="BOOLEAN"/>
    /// because the implicit conversion of non-zero <see langword="int"/> values would produce
    /// a result that is different than the actual win32 backing <see cref="BOOLEAN"/> value.
    /// </remarks>
    public static implicit operator BOOLEAN(bool value) => new(value);
}
