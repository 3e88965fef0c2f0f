/*
 * Groups the per-day statistics with the last-week and longest session durations, and all three
 * are required.
 */
namespace TordaRen.Contract.Entities.Statistic;

public class UserStatisticDto
{
    public required StatisticDayDto[] StatisticDays { get; init; }

    public required TimeSpan LastWeekSessionTime { get; init; }
    public required TimeSpan LongestSessionTime { get; init; }
}
