/*
 * Ranks reconnect causes. Higher values win when the mailbox merges pending reasons.
 */
namespace TordaRen.Service.Features.Vpn.ConnectionLifecycle.Reconnect;

internal enum ReconnectReason
{
    None = 0,
    NetworkChanged = 1,
    SystemResumed = 2,
    TransportDead = 3,
}
