using System;
using System.Net.WebSockets;

namespace TordaRen.Infrastructure.WebSockets.Events;

/// <summary>
/// Represents the arguments for a WebSocket error event.
/// </summary>
public class ErrorEventArgs : EventArgs
{
    /// <summary>
    /// Gets or sets the timestamp of the error event.
    /// </summary>
    public DateTime TimeStamp { get; set; }

    /// <summary>
    /// Gets or sets the details of the error.
    /// </summary>
    public string ErrorDetails { get; set; } = null!;

    /// <summary>
    /// Gets or sets the state of the WebSocket when the error occurred.
    /// </summary>
    public WebSocketState ClientWebSocketState { get; set; }
}
