/*
 * Contract for reading the last connection time, which may be null.
 */
namespace TordaRen.Service.Services.Statistics
{
	public interface IConnectionStatisticsStorage
	{
		DateTime? GetLastConnectionTime();
	}
}
