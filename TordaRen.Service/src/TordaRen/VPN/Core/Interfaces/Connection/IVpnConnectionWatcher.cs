/*
 * Contract for a VPN watcher raising connect and disconnect events and reporting current state.
 */
using TordaRen.VPN.Contract.Entities;

namespace TordaRen.VPN.Core.Interfaces.Connection
{
	public interface IVpnConnectionWatcher
	{
		event EventHandler<VpnConnectionEventArgs>? Connected;
		event EventHandler<VpnConnectionEventArgs>? Disconnected;

		void Start();

		VpnState GetCurrentConnection();
	}
}
