/*
 * Result of an in-place reconnect attempt: it either settled or needs a rebuild.
 */
namespace TordaRen.Service.Features.Vpn.Abstractions;

internal enum ReconnectOutcome
{
    Settled,
    RebuildRequired,
}
