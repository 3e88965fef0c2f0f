/*
 * Answers the client's last-connection-time query. The constructor binds GetLastConnectionTime to
 * that request type on the query target. Each call reads the stored timestamp synchronously and
 * wraps it in a completed task, so a null timestamp is passed through unchanged when nothing is
 * stored.
 */
using TordaRen.Rpc.Contract.PipeSub;
using TordaRen.Service.Services.Statistics;
using TordaRen.ProcessCommunication.ServiceProxy.Connection;

namespace TordaRen.Service.Services.Connection;

public class ConnectionStatisticsControllerProxyGrpc
{
    private readonly IConnectionStatisticsStorage _statisticsStorage;
    
    public ConnectionStatisticsControllerProxyGrpc(IQueryTarget queryTarget, IConnectionStatisticsStorage statisticsStorage)
    {
        _statisticsStorage = statisticsStorage;
        queryTarget.Add<LastConnectionTimeRequest, LastConnectionTimeResponse>(GetLastConnectionTime);
    }

    public Task<LastConnectionTimeResponse> GetLastConnectionTime(LastConnectionTimeRequest lastConnectionTimeRequest)
    {
        var timeStamp = _statisticsStorage.GetLastConnectionTime();
        return Task.FromResult(new LastConnectionTimeResponse
        {
            LastConnectionTime = timeStamp
        });
    }
}
