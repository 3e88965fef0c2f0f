/*
 * Lifecycle states a VPN connection can report, including credential retrieval and cancellation.
 */
namespace TordaRen.VPN.Contract.Enums
{
	public enum VpnConnectionStatus
	{
		Disconnected,
		Disconnecting,
		Connecting,
		Connected,
		GettingCredentials,
		CancellingConnection
	}
}
