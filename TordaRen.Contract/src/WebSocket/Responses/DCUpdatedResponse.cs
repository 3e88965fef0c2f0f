/*
 * Maps the JSON "domain" field of a WebSocket payload onto Domain.
 */
using System.Text.Json.Serialization;

namespace TordaRen.Contract.WebSocket.Responses;

public sealed class DCUpdatedResponse
{
    [JsonPropertyName("domain")]
    public required string Domain { get; init; }
}
