/*
 * Lays out an IP forwarding table as an entry count followed by rows stored inline, and sizes
 * buffers for a given number of rows.
 */
namespace Windows.Win32.NetworkManagement.IpHelper;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.275+02bc0c298e.RR")]
internal unsafe struct MIB_IPFORWARD_TABLE2
{
	internal uint NumEntries;

	internal VariableLengthInlineArray<MIB_IPFORWARD_ROW2> Table;

	/// <summary>
	/// The struct already holds one row, so counts 0 and 1 give its own size, 3 adds two row sizes,
	/// and a negative count throws.
	/// </summary>
	internal static int SizeOf(int count)
	{
		int result = sizeof(MIB_IPFORWARD_TABLE2);
		if (count > 1)
		{
			result += checked((count - 1) * sizeof(MIB_IPFORWARD_ROW2));
		}
		else if (count < 0)
		{
			throw new global::System.ArgumentOutOfRangeException();
		}
		return result;
	}
}
