/*
 * Packs eight offload capability flags into one byte, one bit per property, from bit 0 up to bit
 * 7. Each getter tests its bit with a mask. Each setter ORs the mask in to set the bit, or ANDs
 * with the mask's complement to clear it, and leaves the other seven bits unchanged.
 */
namespace Windows.Win32.Networking.WinSock;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.275+02bc0c298e.RR")]
internal unsafe struct NL_INTERFACE_OFFLOAD_ROD
{
	/// <summary>
	/// Holds all eight flags. Writing a property changes only its own bit, so callers may set the
	/// flags in any order.
	/// </summary>
	internal byte _bitfield;

	/// <summary>
	/// Bit 0, mask 1.
	/// </summary>
	internal bool NlChecksumSupported
	{
		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		readonly get
		{
			return (_bitfield & 1) != 0;
		}
		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		set
		{
			// The | and & results are int, so the cast back to byte is required. For example, 0x07
			// with value false becomes 0x06, and 0x06 with value true becomes 0x07.
			_bitfield = (byte)(value ? (_bitfield | 1) : (_bitfield & 0xFE));
		}
	}

	/// <summary>
	/// Bit 1, mask 2; clearing uses 0xFD, which is the complement of 2 within a byte.
	/// </summary>
	internal bool NlOptionsSupported
	{
		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		readonly get
		{
			return (_bitfield & 2) != 0;
		}
		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		set
		{
			_bitfield = (byte)(value ? (_bitfield | 2) : (_bitfield & 0xFD));
		}
	}

	/// <summary>
	/// Bit 2, mask 4; for example, 0x01 with value true becomes 0x05.
	/// </summary>
	internal bool TlDatagramChecksumSupported
	{
		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		readonly get
		{
			return (_bitfield & 4) != 0;
		}
		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		set
		{
			_bitfield = (byte)(value ? (_bitfield | 4) : (_bitfield & 0xFB));
		}
	}

	/// <summary>
	/// Bit 3, mask 8, cleared with 0xF7.
	/// </summary>
	internal bool TlStreamChecksumSupported
	{
		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		readonly get
		{
			return (_bitfield & 8) != 0;
		}
		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		set
		{
			_bitfield = (byte)(value ? (_bitfield | 8) : (_bitfield & 0xF7));
		}
	}

	/// <summary>
	/// Bit 4, mask 0x10; for example, 0x1F cleared with 0xEF gives 0x0F.
	/// </summary>
	internal bool TlStreamOptionsSupported
	{
		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		readonly get
		{
			return (_bitfield & 0x10) != 0;
		}
		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		set
		{
			_bitfield = (byte)(value ? (_bitfield | 0x10) : (_bitfield & 0xEF));
		}
	}

	/// <summary>
	/// Bit 5, mask 0x20, cleared with 0xDF.
	/// </summary>
	internal bool FastPathCompatible
	{
		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		readonly get
		{
			return (_bitfield & 0x20) != 0;
		}
		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		set
		{
			_bitfield = (byte)(value ? (_bitfield | 0x20) : (_bitfield & 0xDF));
		}
	}

	/// <summary>
	/// Bit 6, mask 0x40, cleared with 0xBF.
	/// </summary>
	internal bool TlLargeSendOffloadSupported
	{
		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		readonly get
		{
			return (_bitfield & 0x40) != 0;
		}
		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		set
		{
			_bitfield = (byte)(value ? (_bitfield | 0x40) : (_bitfield & 0xBF));
		}
	}

	/// <summary>
	/// Bit 7 is the byte's top bit, mask 0x80; for example, 0xFF cleared with 0x7F gives 0x7F.
	/// </summary>
	internal bool TlGiantSendOffloadSupported
	{
		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		readonly get
		{
			return (_bitfield & 0x80) != 0;
		}
		[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		set
		{
			_bitfield = (byte)(value ? (_bitfield | 0x80) : (_bitfield & 0x7F));
		}
	}
}
