/*
 * Maps connection names to server IP addresses; lookups may return null.
 */
using System.Net;

namespace TordaRen.VPN.Core.Interfaces.Connection
{
	public interface IVpnConnectionsServerIpStore
	{
		void StoreConnectionServerIp(string connectionName, IPAddress serverIp);

		IPAddress? GetConnectionServerIp(string connectionName);
	}
}
