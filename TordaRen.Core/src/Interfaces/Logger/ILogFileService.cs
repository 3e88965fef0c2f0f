/*
 * Returns, asynchronously and cancellably, a stream holding a copy of today's logs.
 */
namespace TordaRen.Core.Interfaces.Logger;

public interface ILogFileService
{
    Task<Stream> GetTodayLogsCopy(CancellationToken cancellationToken = default);
}
