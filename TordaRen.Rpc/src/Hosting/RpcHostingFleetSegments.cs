namespace TordaRen.Rpc.Hosting;

/// <summary>
/// Resolved ingress segments passed into <see cref="RpcHostingFleet"/> via the container (built at composition).
/// </summary>
public sealed class RpcHostingFleetSegments(IReadOnlyList<RpcIngressSegment> items)
{
    /// <summary>Ingress segments to host.</summary>
    /// <remarks>
    /// Target instances are resolved from Autofac by <see cref="Type"/>; keep <see cref="RpcIngressSegment.TargetTypes"/>
    /// synchronized with your container registrations.
    /// </remarks>
    public IReadOnlyList<RpcIngressSegment> Items { get; } = items ?? throw new ArgumentNullException(nameof(items));
}

/// <summary>One RPC ingress pipe plus the target object(s) registered on that duplex.</summary>
public sealed class RpcIngressSegment
{
    /// <summary>Pipe security / naming policy (see <see cref="RpcServerOptions"/>).</summary>
    public required RpcServerOptions Options { get; init; }

    /// <summary>
    /// CLR types to resolve via the container as JSON-RPC targets for this segment (order fixed).
    /// Each type must be registered in the Autofac composition.
    /// </summary>
    public required IReadOnlyList<Type> TargetTypes { get; init; }
}
