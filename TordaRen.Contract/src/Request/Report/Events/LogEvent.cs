using System.Text.Json.Serialization;

namespace TordaRen.Contract.Request.Report.Events;

/// <summary>
/// Представляет запись лога
/// </summary>
public sealed record LogEvent()
{
    /// <summary>
    /// Уникальный идентификатор лога
    /// </summary>
    [JsonIgnore]
    public string LogId { get; init; }

    /// <summary>
    /// Отметка времени создания записи лога
    /// </summary>
    [JsonPropertyName("ts")]
    public string Ts { get; init; } = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");

    /// <summary>
    /// Текущий этап выполнения запроса
    /// </summary>
    [JsonPropertyName("phase")]
    public string Phase { get; init; } = string.Empty;

    /// <summary>
    /// Имя события
    /// </summary>
    [JsonPropertyName("event")]
    public string Event { get; init; } = string.Empty;

    /// <summary>
    /// Дополнительные параметры события
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, object> Fields { get; init; } = null!;
}
