/*
 * Contract for connecting a named VPN entry with credentials to a server domain, optionally after
 * a delay, disconnecting, and querying state.
 */
using System.Net;
using TordaRen.VPN.Contract.Entities;

namespace TordaRen.VPN.Contract.Interfaces
{
    public interface IVpnConnectionService
    {
        Task<bool> Connect(string entryName, NetworkCredential credentials, string serverDomain, TimeSpan? delayBeforeConnection = null);
        Task Disconnect();
        string LastConnectionEntryName { get; }
        VpnState GetCurrentConnection();
    }
}
