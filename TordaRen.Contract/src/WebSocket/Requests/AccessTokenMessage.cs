using System.Text.Json.Serialization;

namespace TordaRen.Contract.WebSocket.Requests;

/// <summary>
/// Представляет сообщение, содержащее access-токен пользователя, 
/// отправляемое для аутентификации или обновления авторизации по WebSocket-соединению.
/// </summary>
public sealed class AccessTokenMessage
{
    /// <summary>
    /// Sent as "access_token". It is required, so deserializing without it throws.
    /// </summary>
    [JsonPropertyName("access_token")]
    public required string AccessToken { get; init; }
}
