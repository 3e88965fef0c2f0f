/*
 * Contract for an engine that starts and stops a tunnel from a configuration, exposes adapter and
 * address details, and signals failures through tasks.
 */
namespace TordaRen.Tunnel;

public interface ITunnelEngine : IAsyncDisposable
{
    Task EngineDied { get; }
    Task ServerInitiatedDisconnect { get; }
    Task StartAsync(Abstract.TunnelConfiguration config, CancellationToken ct);
    Task StopAsync();
    Task<bool> TryMobikeReconnectAsync(System.Net.IPAddress newLocalIp, CancellationToken ct, bool preemptInFlight = false);

    ulong AdapterLuid { get; }
    string AssignedIp { get; }
    string DnsServer { get; }
}
