/*
 * Holds the token pair read from JSON, mapping both properties to snake_case names.
 */
using System.Text.Json.Serialization;

namespace TordaRen.Contract.Entities.Authentication;

public sealed class AuthInfo
{
    [JsonPropertyName("access_token")]
    public required string AccessToken { get; init; }
    [JsonPropertyName("refresh_token")]
    public required string RefreshToken { get; init; }
}
