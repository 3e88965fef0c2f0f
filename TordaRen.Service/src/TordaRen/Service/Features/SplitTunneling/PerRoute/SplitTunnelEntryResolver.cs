using System.Collections.Concurrent;
using System.Net;
using Microsoft.Extensions.Logging;
using TordaRen.Common.Network.SplitTunneling;

namespace TordaRen.Service.Features.SplitTunneling.PerRoute;

/// <summary>
/// Turns split-tunnel entries into routes: hosts and networks as they are, domains through DNS. Domain
/// answers are kept until <see cref="ClearDomainCache"/>, so a refresh does not depend on DNS being reachable
/// through whatever path the tunnel has set up meanwhile.
/// </summary>
internal sealed class SplitTunnelEntryResolver(ILogger<SplitTunnelEntryResolver> logger) : ISplitTunnelEntryResolver
{
    private static readonly TimeSpan LookupTimeout = TimeSpan.FromSeconds(5);

    private readonly ConcurrentDictionary<string, IPAddress[]> _domainCache = new(StringComparer.OrdinalIgnoreCase);

    public async Task<SplitTunnelRoutePlan> Resolve(IReadOnlyList<SplitTunnelParsedEntry> entries, CancellationToken cancellationToken)
    {
        var plan = new SplitTunnelRoutePlan();
        foreach (var entry in entries)
        {
            switch (entry)
            {
                case IPv4HostEntry host:
                    plan.AddHost(host.Address);
                    break;
                case CidrEntry cidr:
                    plan.CidrRoutes.Add(cidr);
                    break;
                case DomainEntry domain:
                    plan.AddHosts(await ResolveDomain(domain.Raw, cancellationToken).ConfigureAwait(false));
                    break;
            }
        }
        return plan;
    }

    public void ClearDomainCache() => _domainCache.Clear();

    private async Task<IReadOnlyList<IPAddress>> ResolveDomain(string domain, CancellationToken cancellationToken)
    {
        if (_domainCache.TryGetValue(domain, out var cached))
            return cached;

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeout.CancelAfter(LookupTimeout);
        try
        {
            var addresses = await Dns.GetHostAddressesAsync(domain, timeout.Token).ConfigureAwait(false);
            _domainCache[domain] = addresses;
            return addresses;
        }
        catch (Exception e) when (e is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // An unresolvable domain gets no route this time; the next refresh tries again.
            logger.LogWarning("Split tunnel: could not resolve {Domain}: {Reason}", domain, e.Message);
            return [];
        }
    }
}
