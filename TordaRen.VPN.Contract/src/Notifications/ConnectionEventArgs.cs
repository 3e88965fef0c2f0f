/*
 * Abstract base for connection event data used by the state-change and error arguments: entry
 * name, server IP, status and optional adapter id.
 */
using TordaRen.VPN.Contract.Entities;
using TordaRen.VPN.Contract.Enums;
using System.Net;

namespace TordaRen.VPN.Contract.Notifications
{
    public abstract class ConnectionEventArgs
    {
        public string EntryName { get; set; }
        public IPAddress ServerIPAddress { get; set; }
        public VpnConnectionStatus Status { get; set; }
        public Guid? AdapterId { get; set; }
    }
}
