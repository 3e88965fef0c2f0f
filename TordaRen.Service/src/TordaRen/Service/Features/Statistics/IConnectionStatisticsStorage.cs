/*
 * Exposes the last connection time as a nullable DateTime, so callers must handle null.
 */
namespace TordaRen.Service.Features.Statistics;

public interface IConnectionStatisticsStorage
{
    DateTime? GetLastConnectionTime();
}
