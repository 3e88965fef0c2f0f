/*
 * Fetches the user's statistics and returns exactly seven daily entries for the current week. The
 * week starts on the first day taken from the user's regional registry setting, and days with no
 * data are filled with empty entries.
 */
using static System.DayOfWeek;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TordaRen.Contract.Entities.Statistic;
using TordaRen.Core.Interfaces.Http;
using Microsoft.Win32;

namespace TordaRen.App.Services.Statistic;

public class UserStatisticService : IUserStatisticService
{
    private readonly IWebApiService _webApiService;

    public UserStatisticService(IWebApiService webApiService)
    {
        _webApiService = webApiService;
    }

    public async Task<UserStatisticDto> GetUserStatistic(CancellationToken cancellationToken = default)
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        var firstDayOfWeekSetting = GetFirstDayOfWeek();

        var raw = await _webApiService.GetUserStatistic(firstDayOfWeekSetting, cancellationToken);

        // Counts the days since the week started, wrapped into 0 to 6. Today Sunday (0) with a
        // Monday (1) start gives -1, plus 7 is 6, so the week began six days ago.
        var daysBack = (int)today.DayOfWeek - (int)firstDayOfWeekSetting;
        if (daysBack < 0)
        {
            daysBack += 7;
        }

        var startOfThisWeek = today.AddDays(-daysBack);

        var fullWeek = raw.LastWeekDaily;

        var completeWeek = new StatisticDayDto[7];
        for (var index = 0; index < completeWeek.Length; index++)
        {
            var day = startOfThisWeek
                .AddDays(index);

            // Each of the seven dates takes the matching day from the response, or a new entry
            // holding only the date. Response days outside this week are dropped.
            completeWeek[index] = fullWeek.FirstOrDefault(p => p.Day == day)
                                  ?? new StatisticDayDto { Day = day };
        }

        // The weekly total is summed over the padded seven days and read as seconds, as is the
        // longest session.
        var userStatisticDto = new UserStatisticDto
        {
            StatisticDays = completeWeek,
            LastWeekSessionTime = TimeSpan.FromSeconds(completeWeek.Sum(d => d.SessionTime)),
            LongestSessionTime = TimeSpan.FromSeconds(raw.LongestSessionTime)
        };

        return userStatisticDto;
    }

    private static DayOfWeek GetFirstDayOfWeek()
    {
        const string key = @"HKEY_CURRENT_USER\Control Panel\International";
        // GetValue yields null when the key is absent, which fails TryParse and falls back to
        // Monday; any value outside 0 to 6 also falls back to Monday.
        var value = Registry.GetValue(key, "iFirstDayOfWeek", "0")?.ToString();

        if (int.TryParse(value, out var firstDayOfWeek))
        {
            return firstDayOfWeek switch
            {
                0 => Monday,
                1 => Tuesday,
                2 => Wednesday,
                3 => Thursday,
                4 => Friday,
                5 => Saturday,
                6 => Sunday,
                _ => Monday
            };
        }

        return Monday;
    }
}
