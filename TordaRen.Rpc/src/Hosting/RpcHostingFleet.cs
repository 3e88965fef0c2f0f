using TordaRen.Rpc.Handshake.Interfaces;
using Autofac;
using Microsoft.Extensions.Logging;

namespace TordaRen.Rpc.Hosting;

/// <summary>
/// Composition entry: instantiates one <see cref="RpcServerHost"/> per segment, resolving targets from
/// the supplied Autofac <see cref="IComponentContext"/>.
/// </summary>
public sealed class RpcHostingFleet : IAsyncDisposable
{
    private readonly IReadOnlyList<RpcServerHost> _hosts;
    private readonly ILogger<RpcHostingFleet> _logger;

    /// <summary>Builds per-segment hosts; target instances are resolved from Autofac by type.</summary>
    public RpcHostingFleet(RpcHostingFleetSegments segments, IRpcHandshakeServer handshake,
        ILoggerFactory loggerFactory, IComponentContext container, ILogger<RpcHostingFleet> logger)
    {
        // Construction fails fast on a missing or empty segment list, so a fleet always hosts at
        // least one pipe.
        ArgumentNullException.ThrowIfNull(segments);
        ArgumentNullException.ThrowIfNull(segments.Items);
        _logger = logger;

        if (segments.Items.Count == 0)
        {
            throw new InvalidOperationException("RpcHostingFleet requires at least one ingress segment.");
        }

        var list = new List<RpcServerHost>();
        foreach (var s in segments.Items)
        {
            // Each target type is resolved once per segment here, so every connection on that pipe
            // shares the same instances; an unregistered type throws from Autofac and aborts
            // construction.
            var targets = s.TargetTypes.Select(t => container.Resolve(t)).ToList();
            list.Add(new RpcServerHost(s.Options, handshake, targets, loggerFactory.CreateLogger<RpcServerHost>()));
        }

        _hosts = list;
    }

    /// <summary>One accept loop per ingress segment (diagnostics / orchestration).</summary>
    public IReadOnlyList<RpcServerHost> Hosts => _hosts;

    /// <summary>Starts every host's public accept loop without blocking the caller.</summary>
    public Task Start(CancellationToken cancellationToken = default)
    {
        // Each host's Start returns at once after queueing its loop, so the combined task
        // completes without waiting for any connection.
        var tasks = _hosts.Select(h => h.Start(cancellationToken)).ToList();
        _logger.LogInformation("{Count} Rpc accept loop(s) started.", _hosts.Count);
        return Task.WhenAll(tasks);
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // Hosts are disposed one after another, each waiting for its own accept loop to finish
        // before the next begins.
        foreach (var h in _hosts)
        {
            await h.DisposeAsync().ConfigureAwait(false);
        }
    }
}
