/*
 * Reply to a GetConnectionStatusRequest: current connection status, entry name and optional
 * adapter id.
 */
using TordaRen.VPN.Contract.Enums;

namespace TordaRen.VPN.Contract.Response
{
    public class ConnectionStatusResponse
    {
        public VpnConnectionStatus ConnectionStatus { get; set; }
        public string EntryName { get; set; }
        public Guid? AdapterId { get; set; }
    }
}
