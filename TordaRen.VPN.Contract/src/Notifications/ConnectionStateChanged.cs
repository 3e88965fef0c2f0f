/*
 * Notification that a VPN connection's status changed, with optional entry name and adapter id.
 */
using TordaRen.VPN.Contract.Enums;

namespace TordaRen.VPN.Contract.Notifications
{
	public class ConnectionStateChanged
	{
        public string? EntryName { get; set; }
        public Guid? AdapterId { get; set; }
        public VpnConnectionStatus Status { get; set; }
    }
}
