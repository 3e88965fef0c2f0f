using System.Text.Json.Serialization;

namespace TordaRen.Contract.Request.Authentication;

/// <summary>
/// Представляет запрос с данными аутентификации устройства.
/// </summary>
public sealed class AuthInfoRequest
{
    /// <summary>
    /// Одноразовый exchange-токен.
    /// </summary>
    [JsonPropertyName("auth_code")]
    public required string ExchangeToken { get; init; }
}
