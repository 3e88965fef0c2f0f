/*
 * Lays out a TCP table of owner-PID rows as a count followed by rows stored inline, and sizes
 * buffers for a given row count.
 */
namespace Windows.Win32.NetworkManagement.IpHelper;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.275+02bc0c298e.RR")]
internal unsafe struct MIB_TCPTABLE_OWNER_PID
{
	internal uint dwNumEntries;

	internal VariableLengthInlineArray<MIB_TCPROW_OWNER_PID> table;

	/// <summary>
	/// The first row is inside the struct, so SizeOf(4) adds three row sizes; the multiply is
	/// checked and throws on overflow.
	/// </summary>
	internal static int SizeOf(int count)
	{
		int result = sizeof(MIB_TCPTABLE_OWNER_PID);
		if (count > 1)
		{
			result += checked((count - 1) * sizeof(MIB_TCPROW_OWNER_PID));
		}
		else if (count < 0)
		{
			throw new global::System.ArgumentOutOfRangeException();
		}
		return result;
	}
}
