/*
 * Answers the ready query with true on every call, so the service reports itself ready whenever
 * this handler is reachable.
 */
using TordaRen.Rpc.Contract.PipeSub;
using TordaRen.ProcessCommunication.ServiceProxy.ServiceChannelStatus;

namespace TordaRen.Service.Services.Service;

public class ServiceChannelStatusManagerGrpc
{
    public ServiceChannelStatusManagerGrpc(IQueryTarget queryTarget)
    {
        queryTarget.Add<IsServiceReadyRequest, bool>(IsServiceReady);
    }

    public Task<bool> IsServiceReady(IsServiceReadyRequest e)
    {
        return Task.FromResult(true);
    }
}
