/*
 * Notification of a failed VPN connection: error kind, last used entry name and optional inner
 * error text, set by the constructor yet still writable.
 */
using TordaRen.VPN.Contract.Enums;

namespace TordaRen.VPN.Contract.Notifications
{
	public class ConnectionErrorOccurred
	{
        public ConnectionErrorOccurred(VpnError error, string? lastConnectionEntryName, string? innerError)
		{
			Error = error;
			LastConnectionEntryName = lastConnectionEntryName;
			InnerError = innerError;
		}
		public VpnError Error { get; set; }
		public string? LastConnectionEntryName { get; set; }
		public string? InnerError { get; set; }
	}
}
