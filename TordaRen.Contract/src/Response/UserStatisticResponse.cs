using TordaRen.Contract.Entities.Statistic;
using System.Text.Json.Serialization;

namespace TordaRen.Contract.Response;

/// <summary>
/// Представляет статистику пользователя
/// </summary>
public sealed class UserStatisticResponse
{
    /// <summary>
    /// Список статистики за последнюю неделю
    /// </summary>
    [JsonPropertyName("last_week_daily")]
    public required StatisticDayDto[] LastWeekDaily { get; init; }

    /// <summary>
    /// Общее время сессии за последнюю неделю (в секундах)
    /// </summary>
    [JsonPropertyName("last_week_session_time")]
    public required int LastWeekSessionTime { get; init; }

    /// <summary>
    /// Самая длинная сессия (в секундах)
    /// </summary>
    [JsonPropertyName("longest_session_time")]
    public required int LongestSessionTime { get; init; }
}
