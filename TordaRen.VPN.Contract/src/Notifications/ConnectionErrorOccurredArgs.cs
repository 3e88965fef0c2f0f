/*
 * Error event data: adds a fixed error kind and optional inner error text to the fields inherited
 * from ConnectionEventArgs.
 */
using TordaRen.VPN.Contract.Enums;

namespace TordaRen.VPN.Contract.Notifications
{
    public class ConnectionErrorOccurredArgs : ConnectionEventArgs
    {
        public ConnectionErrorOccurredArgs(VpnError error, string innerError)
        {
            Error = error;
            InnerError = innerError;
        }

        public VpnError Error { get; }
        public string? InnerError { get; set; }
    }
}
