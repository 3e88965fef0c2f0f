/*
 * State-change event data that adds an optional error kind to the shared connection fields.
 */
using TordaRen.VPN.Contract.Enums;

namespace TordaRen.VPN.Contract.Notifications
{
    public class ConnectionStateChangedArgs : ConnectionEventArgs
    {
        public VpnError? Error { get; set; }
    }
}
