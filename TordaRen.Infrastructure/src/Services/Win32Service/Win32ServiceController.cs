/*
 * Reports the state of the Windows service named by ComServiceName and starts it. StartService
 * returns at once if the service is running and waits if it is starting. Otherwise only the caller
 * that gets the lock launches the service executable elevated and waits for the Running state,
 * while callers that miss the lock wait for that start. Blocking ServiceController waits run on
 * the thread pool, and their timeouts are rethrown as System.TimeoutException.
 */
using TordaRen.Common.AppPaths;
using TordaRen.Common.Concurrency;
using TordaRen.Contract.Enums;
using TordaRen.Core.Interfaces.Win32Service;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.ServiceProcess;

namespace TordaRen.Infrastructure.Services.Win32Service;

public sealed class Win32ServiceController(
    IAppPathsProvider appPathsProvider,
    ILogger<Win32ServiceController> logger
) : IServiceController
{
    private const string ComServiceName = "tordarenvpn-service";

    /// <summary>
    /// Only the holder of this lock launches the service process.
    /// </summary>
    private readonly AsyncLock _asyncLock = new();

    public ServiceStatus GetServiceStatus()
    {
        using ServiceController serviceController = new(ComServiceName);

        // Stopped, paused and any other states map to Unknown, which StartService treats as
        // needing a launch.
        return serviceController.Status switch
        {
            ServiceControllerStatus.StartPending or ServiceControllerStatus.ContinuePending => ServiceStatus.Waiting,
            ServiceControllerStatus.Running => ServiceStatus.Running,
            _ => ServiceStatus.Unknown
        };
    }

    public async Task StartService(TimeSpan timeout)
    {
        ServiceStatus status = GetServiceStatus();

        if(status == ServiceStatus.Running)
        {
            return;
        }

        if(status == ServiceStatus.Waiting)
        {
            await WaitForRunning(timeout);
            return;
        }

        // TryLockAsync yields null when another caller holds the lock. That caller is already
        // starting the service, so this caller only waits.
        IDisposable? lockHandle = await _asyncLock.TryLockAsync();

        try
        {
            if(lockHandle == null)
            {
                await WaitForRunning(timeout);
                return;
            }

            // could have changed while we were waiting the lock
            if(GetServiceStatus() == ServiceStatus.Running)
            {
                return;
            }

            await StartServiceInternal(timeout);
        }
        finally
        {
            // Disposing the handle releases the lock. It is null when the lock was never taken.
            lockHandle?.Dispose();
        }
    }

    private async Task StartServiceInternal(TimeSpan timeout)
    {
        // The start time lets the wait after the launch use only what is left of the caller's
        // timeout.
        DateTime utcStart = DateTime.UtcNow;

        // since we need admin privileges, we cannot directly communicate
        // with the contract due to lower process "integrity level" (UseShellExecute should fix this)
        ProcessStartInfo processStartInfo = new()
        {
            UseShellExecute = true,
            Verb = "runas",
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            FileName = appPathsProvider.ServiceExecutablePath
        };

        logger.LogInformation("Starting service process");
        using Process? serviceProcess = Process.Start(processStartInfo);

        // A 30 s timeout with 2 s spent in Process.Start leaves 28 s for WaitForRunning. An
        // elevation prompt that used the whole timeout ends with a throw here.
        TimeSpan remaining = timeout - (DateTime.UtcNow - utcStart);

        if(remaining <= TimeSpan.Zero)
        {
            throw new System.TimeoutException("Timeout while starting service process");
        }

        await WaitForRunning(remaining);

        // Checked only after the wait. A process that already exited with a non-zero code is a
        // failure, while one still running or exiting with 0 passes.
        if(serviceProcess!.HasExited && serviceProcess.ExitCode != 0)
        {
            throw new InvalidOperationException("Service process returned error exit code");
        }
    }

    /// <summary>
    /// @NOTE: Since the ServiceController has api that is synchronized, we are running it in a separate task
    /// to avoid blocking the current thread
    /// </summary>
    private async Task WaitForRunning(TimeSpan timeout)
    {
        try
        {
            await Task.Run(() =>
            {
                using ServiceController serviceController = new(ComServiceName);
                // WaitForStatus blocks this pool thread until the service is Running or the
                // timeout elapses.
                serviceController.WaitForStatus(ServiceControllerStatus.Running, timeout);
            });
        }
        catch(System.ServiceProcess.TimeoutException toe)
        {
            // Callers see the same System.TimeoutException type that StartServiceInternal throws.
            throw new System.TimeoutException("Timeout while waiting for service status", toe);
        }
    }
}
