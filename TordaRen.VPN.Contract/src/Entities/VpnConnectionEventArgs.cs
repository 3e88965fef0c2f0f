/*
 * Event data for a VPN connection: entry name, network adapter id and server IP address, all set
 * once in the constructor and read-only afterwards.
 */
using System.Net;

namespace TordaRen.VPN.Contract.Entities
{
    public class VpnConnectionEventArgs: EventArgs
    {
        public VpnConnectionEventArgs(string entryName, Guid adapterId, IPAddress serverIPAddress)
        {
            EntryName = entryName;
            AdapterId = adapterId;
            ServerIPAddress = serverIPAddress;
        }

        public string EntryName { get; }
        public Guid AdapterId { get;}
        public IPAddress ServerIPAddress { get; }
    }
}
