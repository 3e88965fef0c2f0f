/*
 * Fetches the user's statistics asynchronously, with optional cancellation.
 */
using TordaRen.Contract.Entities.Statistic;

namespace TordaRen.App.Services.Statistic;

public interface IUserStatisticService
{
    Task<UserStatisticDto> GetUserStatistic(CancellationToken cancellationToken = default);
}
