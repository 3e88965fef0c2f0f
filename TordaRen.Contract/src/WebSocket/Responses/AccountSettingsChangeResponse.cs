using System.Text.Json.Serialization;

namespace TordaRen.Contract.WebSocket.Responses;

/// <summary>
/// Представляет ответ на запрос об измениня общих настроек аккаунта.
/// </summary>
public sealed class AccountSettingsChangeResponse
{
    /// <summary>
    /// Включена ли двухфакторная аутентификация
    /// </summary>
    [JsonPropertyName("two_factor")]
    public required bool IsMfaEnabled { get; init; }
}
