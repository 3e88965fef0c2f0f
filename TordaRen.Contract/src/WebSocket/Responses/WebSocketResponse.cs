using System.Text.Json.Serialization;

namespace TordaRen.Contract.WebSocket.Responses;

/// <summary>
/// One push message: its type names the handler, and the payload is that handler's JSON as text.
/// </summary>
public sealed class WebSocketResponse
{
    [JsonPropertyName("type")]
    public required string Type { get; init; }

    [JsonPropertyName("payload")]
    public string Payload { get; init; } = string.Empty;
}
