/*
 * Holds the 24-hour upper limit for statistics charts.
 */
namespace TordaRen.App.Views.Statistic;

public static class StatisticsConstants
{
    public const int MaxChartHours = 24;
}
