using System;
using System.Net.WebSockets;

namespace TordaRen.Infrastructure.WebSockets.Events;

/// <summary>
/// Represents the arguments for WebSocket connection-related events.
/// </summary>
public class ConnectionEventArgs : EventArgs
{
    /// <summary>
    /// Gets or sets the time at which the event occurred.
    /// </summary>
    public DateTime TimeStamp { get; set; }

    /// <summary>
    /// Gets or sets the current state of the WebSocket connection.
    /// </summary>
    public WebSocketState State { get; set; }

    /// <summary>
    /// Gets or sets the status text providing additional information about the connection state.
    /// </summary>
    public string StatusText { get; set; } = null!;
}
