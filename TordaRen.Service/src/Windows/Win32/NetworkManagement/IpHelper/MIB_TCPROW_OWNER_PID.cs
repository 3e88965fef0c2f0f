/*
 * Holds one TCP connection row: its state, local and remote address and port, and the owning
 * process id.
 */
namespace Windows.Win32.NetworkManagement.IpHelper;

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.275+02bc0c298e.RR")]
internal unsafe struct MIB_TCPROW_OWNER_PID
{
	/// <summary>
	/// Declared first, so the state sits at the row's leading offset while the property below
	/// exposes it.
	/// </summary>
	private MIB_TCP_STATE _dwState;

	internal uint dwLocalAddr;

	internal uint dwLocalPort;

	internal uint dwRemoteAddr;

	internal uint dwRemotePort;

	internal uint dwOwningPid;

	internal MIB_TCP_STATE dwState { get => _dwState; set => _dwState = value; }
}
