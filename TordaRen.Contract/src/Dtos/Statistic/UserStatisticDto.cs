/*
 * Carries a user's statistics as an array of per-day entries.
 */
using TordaRen.Contract.Entities.Statistic;

namespace TordaRen.Contract.Dtos.Statistic;

public class UserStatisticDto
{
    public StatisticDayDto[] LastWeekDaily { get; set; }
}
