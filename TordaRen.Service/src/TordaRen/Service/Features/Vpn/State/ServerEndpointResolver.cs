/*
 * Turns a VPN server domain into its first IPv4 address and pairs it with the physical route that
 * PhysicalGatewayLocator finds for that address. DNS lookups repeat without limit: each attempt
 * gets 1.5 s, with a 500 ms pause between attempts. The loop ends only when a lookup returns or
 * the caller's token is cancelled.
 */
using TordaRen.Service.Features.Vpn.Network;
using TordaRen.Service.Infrastructure;
using Microsoft.Extensions.Logging;
using System.Net;
using System.Net.Sockets;

namespace TordaRen.Service.Features.Vpn.State;

internal static class ServerEndpointResolver {
    private static readonly TimeSpan DnsAttemptTimeout = TimeSpan.FromSeconds(1.5);
    private static readonly TimeSpan DnsRetryDelay = TimeSpan.FromMilliseconds(500);

    internal readonly record struct ServerEndpoint(IPAddress ServerIp, PhysicalRoute PhysicalRoute);

    internal static async Task<ServerEndpoint> Resolve(
        string serverDomain,
        ILogger logger,
        CancellationToken ct) {
        var addresses = await ResolveWithRetry(serverDomain, logger, ct);
        // A lookup that returns no addresses is not retried; it ends the loop and lands here.
        if (addresses.Length == 0)
            throw new InvalidOperationException($"Cannot resolve '{serverDomain}' to an IPv4 address");

        // Only the first returned address is used, so the order from the resolver decides the
        // server.
        var serverIp = addresses[0];
        return new(serverIp, PhysicalGatewayLocator.Find(serverIp));
    }

    // Keep retrying while the network is offline or still coming up.
    private static async Task<IPAddress[]> ResolveWithRetry(
        string serverDomain,
        ILogger logger,
        CancellationToken ct) {
        while (true) {
            using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            attemptCts.CancelAfter(DnsAttemptTimeout);
            try {
                return await Dns.GetHostAddressesAsync(serverDomain, AddressFamily.InterNetwork, attemptCts.Token);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) {
                throw;
            }
            catch (OperationCanceledException) {
                logger.LogWarning("DNS resolve for {Server} timed out after {Timeout}ms — retrying",
                    serverDomain, DnsAttemptTimeout.TotalMilliseconds);
            }
            catch (Exception ex) {
                logger.LogWarning(ex, "DNS resolve for {Server} failed — retrying", serverDomain);
            }
            // Passing ct means cancelling during the pause also throws and stops the loop.
            await Task.Delay(DnsRetryDelay, ct);
        }
    }
}
