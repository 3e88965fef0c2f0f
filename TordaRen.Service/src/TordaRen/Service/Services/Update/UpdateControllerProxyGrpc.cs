/*
 * Binds the start-update command to the update executor. The handler passes the request's
 * installer path on and returns a completed task, so an exception from the executor is thrown
 * straight to the caller.
 */
using TordaRen.Rpc.Contract.PipeSub;
using TordaRen.ProcessCommunication.ServiceProxy.Update;
using TordaRen.Service.Interfaces.Update;

namespace TordaRen.Service.Services.Update;

public sealed class UpdateControllerProxyGrpc
{
    private readonly IUpdateExecutorService _updateService;

    public UpdateControllerProxyGrpc(ICommandTarget commandTarget, IUpdateExecutorService updateService)
    {
        _updateService = updateService;
        commandTarget.Add<StartUpdateRequest>(StartUpdate);
    }

    private Task StartUpdate(StartUpdateRequest request)
    {
        _updateService.StartUpdate(request.UpdateInstallerPath);
        return Task.CompletedTask;
    }
}
