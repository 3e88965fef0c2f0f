using System.Collections.ObjectModel;
using TordaRen.App.Services.Statistic;
using TordaRen.App.ViewModels.Base;
using TordaRen.App.Views.Statistic;
using TordaRen.Common.Concurrency;
using TordaRen.Common.Extensions;
using TordaRen.Contract.Entities.Statistic;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;

namespace TordaRen.App.ViewModels.Statistic;

/// <summary>
/// This week's time under the VPN, day by day from the user's first day of the week, reloaded each
/// time the screen is shown.
/// </summary>
public sealed partial class StatisticViewModel(
    IUserStatisticService userStatisticService,
    ILogger<StatisticViewModel> logger) : LifecycleViewModelBase
{
    public ObservableCollection<StatisticDayViewModel> ChartDays { get; } = [];

    [ObservableProperty]
    public partial TimeSpan LastWeekSessionTime { get; private set; }

    [ObservableProperty]
    public partial TimeSpan LongestSessionTime { get; private set; }

    protected override void OnActivated() => LoadAsync().SafeIgnore(logger);

    private async Task LoadAsync()
    {
        var statistic = await userStatisticService.GetUserStatistic().ConfigureAwait(false);

        UiThreadDispatcher.Post(() =>
        {
            LastWeekSessionTime = statistic.LastWeekSessionTime;
            LongestSessionTime = statistic.LongestSessionTime;
            ChartDays.Clear();
            foreach (var day in statistic.StatisticDays)
                ChartDays.Add(new StatisticDayViewModel(day));
        });
    }
}

/// <summary>
/// One bar of the week chart: the day and its session time as a share of a full day.
/// </summary>
public sealed class StatisticDayViewModel(StatisticDayDto day)
{
    public DateOnly Day => day.Day;

    public TimeSpan SessionTime => day.SessionTimeSpan;

    public double DayShare => Math.Min(day.SessionTimeSpan.TotalHours, StatisticsConstants.MaxChartHours) / StatisticsConstants.MaxChartHours;
}
