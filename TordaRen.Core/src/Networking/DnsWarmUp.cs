using System.Net;

namespace TordaRen.Core.Networking;

/// <summary>
/// Resolves hosts in the background after the tunnel comes up, so the first requests through it
/// don't wait on DNS.
/// </summary>
public static class DnsWarmUp
{
    public static void Start(string[] hosts)
    {
        foreach (var host in hosts.Distinct())
        {
            // Best effort: a host that does not resolve is simply left to the request that needs it.
            _ = Dns.GetHostAddressesAsync(host).ContinueWith(static t => _ = t.Exception, TaskScheduler.Default);
        }
    }
}
