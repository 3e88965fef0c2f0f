using System.Text.Json.Serialization;

namespace TordaRen.Contract.Request.Authentication;

/// <summary>
/// Представляет запрос с refresh-токеном.
/// </summary>
public sealed class RefreshTokenRequest
{
    /// <summary>
    /// Sent as "refresh_token". It is required, so it must be set.
    /// </summary>
    [JsonPropertyName("refresh_token")]
    public required string RefreshToken { get; init; }
}
