using TordaRen.Rpc.Contract.Constants;
using TordaRen.Rpc.Contract.PipeSub;
using TordaRen.ProcessCommunication.ServiceProxy;
using TordaRen.ProcessCommunication.ServiceProxy.ServiceChannelStatus;
using Microsoft.Extensions.Logging;


namespace TordaRen.Infrastructure.Windows.ServiceChannelStatus;


public class ServiceChannelStatusClient: IServiceChannelStatusClient
{
    private readonly IQuerySource _querySource;
    private readonly ILogger _logger;

    public ServiceChannelStatusClient(IQuerySource querySource, ILogger<ServiceChannelStatusClient> logger)
    {
        _querySource = querySource;
        _logger = logger;
    }
    /// <summary>
    /// True only when the service's pipe is up and the service answers IsServiceReadyRequest
    /// with true. The pipe check runs first, and the query is sent either way.
    /// </summary>
    public async Task<bool> IsServiceReady()
    {
        _logger.LogInformation("ServiceChannelStatusClient: checking IsServiceReady");
        var serviceChannelPipeIsDown = !PipeServerNames.ServiceServer.IsAvailable();
        var serviceStatus = await _querySource.Query(new IsServiceReadyRequest());
        return !serviceChannelPipeIsDown && serviceStatus;
    }
    /// <summary>
    /// Sends the same IsServiceReadyRequest; a restart is needed when the service is not ready
    /// by IsServiceReady's rule.
    /// </summary>
    public async Task<bool> IsRestartNeeded()
    {
        _logger.LogInformation("ServiceChannelStatusClient: checking IsRestartNeeded");
        var serviceChannelPipeIsDown = !PipeServerNames.ServiceServer.IsAvailable();
        var serviceStatus = await _querySource.Query(new IsServiceReadyRequest());
        return serviceChannelPipeIsDown || !serviceStatus;
    }
}
