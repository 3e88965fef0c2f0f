/*
 * Starts the background service with a 10-second timeout and then refreshes its health status. At
 * shutdown, when settings disallow background processes, it marks them as closing and asks the
 * service over RPC to stop.
 */
using TordaRen.Common.Extensions;
using TordaRen.Core.Interfaces.Resiliency;
using TordaRen.Core.Interfaces.Settings;
using TordaRen.Core.Interfaces.Win32Service;
using TordaRen.Lifecycle.Events;
using TordaRen.Rpc.Contracts;
using Microsoft.Extensions.Logging;

namespace TordaRen.Infrastructure.Services.Resiliency;

public partial class BackgroundProcessManager(
    IAppSettings appSettings,
    ISafeRpcContractController rpcController,
    IServiceController serviceController,
    IServiceHealthChecker serviceHealthChecker,
    ILogger<BackgroundProcessManager> logger
    ) : IBackgroundProcessManager, IBeforeShutdown
{
    private static readonly TimeSpan ServiceStartTimeout = TimeSpan.FromSeconds(10);
    
    public Task OnBeforeShutdown()
    {
        if (!appSettings.AllowBackgroundProcesses)
        {
            IsBackgroundProcessesClosing = true;
            // The stop call is not awaited: SafeIgnore is handed the task and the logger, so
            // shutdown returns a completed task without waiting on the RPC call.
            rpcController.StopService().SafeIgnore(logger);
        }
        return Task.CompletedTask;
    }

    public async Task StartService()
    {
        await serviceController.StartService(ServiceStartTimeout).ConfigureAwait(false);
        // Health status is refreshed only after the start call returns, so the checker reflects
        // the state after the start attempt.
        await serviceHealthChecker.UpdateServiceStatusAsync().ConfigureAwait(false);
    }
}
