/*
 * Queries the service for the last connection time, first checking that the service pipe server is
 * available.
 */
using TordaRen.Core.Interfaces.Statistics;
using TordaRen.Contract.Exceptions;
using TordaRen.Rpc.Contract.Constants;
using TordaRen.Rpc.Contract.PipeSub;
using TordaRen.ProcessCommunication.ServiceProxy.Connection;

namespace TordaRen.Infrastructure.Services.Statistics;

public class VpnConnectionStatisticsServiceClient : IVpnConnectionStatisticsServiceClient
{
    private readonly IQuerySource _querySource;

    public VpnConnectionStatisticsServiceClient(IQuerySource querySource)
    {
        _querySource = querySource;
    }

    public async Task<LastConnectionTimeResponse> GetLastConnectionTime()
    {
        // Same availability gate as VpnServiceCaller, so callers can treat
        // VpnServiceUnavailableException uniformly.
        if (!PipeServerNames.ServiceServer.IsAvailable())
        {
            // Thrown before any query is sent, so a missing pipe server does not reach the query
            // source.
            throw new VpnServiceUnavailableException();
        }

        // Sent with no cancellation, and a query failure propagates unchanged to the caller.
        var response = await _querySource.Query(
            new LastConnectionTimeRequest(),
            CancellationToken.None);

        return response;
    }
}
