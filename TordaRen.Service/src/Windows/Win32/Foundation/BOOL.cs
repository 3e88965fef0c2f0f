namespace Windows.Win32.Foundation;
/// <summary>Represents a Win32 BOOL.</summary>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.275+02bc0c298e.RR")]
[global::System.Diagnostics.DebuggerDisplay("{Value}")]
internal readonly struct BOOL : global::System.IEquatable<BOOL>
{
	/// <summary>
	/// Keeps the raw 32-bit value unchanged, so values other than 0 and 1 that native code returns
	/// survive a round trip.
	/// </summary>
	internal readonly int Value;

	/// <inheritdoc cref="BOOL(bool)" />
	internal BOOL(int value)
	{
		// Stores the int as given, without normalising it; 2 stays 2.
		Value = value;
	}

	/// <inheritdoc cref="BOOL(int)" />
	public static implicit operator int(BOOL value)
	{
		return value.Value;
	}

	/// <inheritdoc cref="BOOL(int)" />
	public static explicit operator BOOL(int value)
	{
		// This is explicit so that no arbitrary int becomes a BOOL without the caller choosing to.
		return new BOOL(value);
	}

	/// <summary>Determines whether two specified instances are equal.</summary>
	/// <param name="left">The first instance to compare.</param>
	/// <param name="right">The second instance to compare.</param>
	/// <returns><c>true</c> if <paramref name="left" /> and <paramref name="right" /> represent the same value; otherwise, <c>false</c>.</returns>
	public static bool operator ==(BOOL left, BOOL right)
	{
		// Compares raw values, so BOOL(1) and BOOL(2) are unequal even though both convert to
		// true.
		return left.Value == right.Value;
	}

	/// <summary>Determines whether two specified instances are not equal.</summary>
	/// <param name="left">The first instance to compare.</param>
	/// <param name="right">The second instance to compare.</param>
	/// <returns><c>true</c> if <paramref name="left" /> and <paramref name="right" /> do not represent the same value; otherwise, <c>false</c>.</returns>
	public static bool operator !=(BOOL left, BOOL right)
	{
		return !(left == right);
	}

	/// <inheritdoc/>
	public bool Equals(BOOL other)
	{
		return Value == other.Value;
	}

	/// <inheritdoc/>
	public override bool Equals(object obj)
	{
		if (obj is BOOL right)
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
		// Shown as hex; for example a raw value of 255 prints as 0xff.
		return $"0x{Value:x}";
	}

    /// <param name="value">
    /// Value to convert from. Any value not equal to <see langword="false" />
    /// will produce a <see cref="Value"/> of <c>1</c>
    /// </param>
    /// <inheritdoc cref="BOOL(int)" />
    internal BOOL(bool value)
    {
        // Converting from bool always gives exactly 0 or 1.
        Value = value ? 1 : 0;
    }

    /// <summary>Convert to a <see langword="bool" /> value.</summary>
    /// <returns>
    /// <see langword="false" /> if <see cref="Value" /> is 0.
    /// <see langword="true" /> otherwise.
    /// </returns>
    public static implicit operator bool(BOOL value) => value.Value != 0;

    /// <inheritdoc cref="op_Implicit(BOOL)" />
    /// <returns>
    /// <c>1</c> if <paramref name="value" /> is <see langword="true" />,
    /// <c>0</c> if <paramref name="value" /> is <see langword="false" />.
    /// </returns>
    /// <remarks>
    /// We do not implicitly convert from an <see langword="int"/> to a <see cref="BOOL"/>
    /// because the implicit conversion of non-zero <see langword="int"/> values would produce
    /// a result that is different than the actual win32 backing <see cref="BOOL"/> value.
    /// </remarks>
    public static implicit operator BOOL(bool value) => new(value);
}
