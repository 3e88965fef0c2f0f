using TordaRen.Contract.Entities.User;
using System.Text.Json.Serialization;

namespace TordaRen.Contract.WebSocket.Responses;

/// <summary>
/// Представляет результат проверки состояния подписки пользователя.
/// </summary>
public sealed class SubscriptionPayloadResponse
{
    /// <summary>
    /// Максимальное количество одновременных подключений, доступных по текущей подписке.
    /// </summary>
    [JsonPropertyName("max_connection")]
    public required int MaxConnection { get; init; }

    /// <summary>
    /// Дата окончания действия подписки.
    /// </summary>
    [JsonPropertyName("end_date")]
    public required DateTime EndDate { get; init; }
}
