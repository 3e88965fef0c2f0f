using TordaRen.Common.Network.SplitTunneling;
using System.Net;
using System.Net.Sockets;

namespace TordaRen.Service.Features.SplitTunneling.PerRoute;

/// <summary>
/// Pre-resolution result: host entries as concrete <see cref="IPAddress"/>es,
/// CIDR entries passed through unchanged.
/// </summary>
internal sealed class SplitTunnelRoutePlan
{
    public List<IPAddress> HostAddresses { get; } = [];
    public List<CidrEntry> CidrRoutes { get; } = [];

    /// <summary>
    /// Keyed by the address text, so adding the same IPv4 address twice keeps only the first
    /// occurrence, in insertion order.
    /// </summary>
    private readonly HashSet<string> _seenHosts = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Add a host address, deduped by string key. Only IPv4 addresses are accepted.
    /// </summary>
    public void AddHost(IPAddress address)
    {
        // Non-IPv4 addresses are dropped silently and the caller gets no error.
        if (address.AddressFamily != AddressFamily.InterNetwork)
        {
            return; // IPv4 only.
        }

        if (_seenHosts.Add(address.ToString()))
        {
            HostAddresses.Add(address);
        }
    }

    public void AddHosts(IReadOnlyList<IPAddress> addresses)
    {
        foreach (IPAddress ip in addresses)
        {
            AddHost(ip);
        }
    }
}
