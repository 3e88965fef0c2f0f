using TordaRen.Tunnel.Abstract;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace TordaRen.Tunnel;

/// <summary>
/// Announcement of a transport-layer reconnect request.
///
/// <para>
/// <c>Engine</c> identifies the originating tunnel engine, so receivers can ignore messages
/// not meant for them. <c>Cause</c> tells why the reconnect was requested.
/// </para>
/// </summary>
public sealed record TransportReconnectRequestedMessage(ITunnelEngine Engine, TransportReconnectCause Cause);
