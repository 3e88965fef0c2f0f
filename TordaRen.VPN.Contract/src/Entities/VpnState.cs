/*
 * Mutable snapshot of the current VPN connection: entry name, status and optional adapter id.
 */
using TordaRen.VPN.Contract.Enums;

namespace TordaRen.VPN.Contract.Entities
{
	public class VpnState
	{
		public string? EntryName { get; set; }
		public VpnConnectionStatus ConnectionStatus { get; set; }
		public Guid? AdapterId { get; set; }
	}
}
