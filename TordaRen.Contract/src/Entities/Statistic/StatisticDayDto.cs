/*
 * Holds one day's traffic and session totals, mapped to snake_case JSON names.
 */
using System.Text.Json.Serialization;

namespace TordaRen.Contract.Entities.Statistic;

public sealed class StatisticDayDto
{
    public required DateOnly Day { get; init; }

    [JsonPropertyName("downloaded_bytes")]
    public long DownLoadedBytes { get; init; }

    [JsonPropertyName("sessions_time")]
    public int SessionTime { get; init; }

    /// <summary>
    /// This is derived and not serialized: it turns the session seconds into a TimeSpan, so 3600
    /// gives one hour.
    /// </summary>
    [JsonIgnore]
    public TimeSpan SessionTimeSpan => TimeSpan.FromSeconds(SessionTime);

    [JsonPropertyName("uploaded_bytes")]
    public long UploadedBytes { get; init; }
}
