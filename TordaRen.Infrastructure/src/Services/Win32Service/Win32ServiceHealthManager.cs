/*
 * Reports and starts a Windows service identified by a fixed name. Status checks go through the
 * information provider. Starting launches the service executable elevated and treats a non-zero
 * exit code or a run longer than ten seconds as failure. Waiting for a status blocks on a
 * background thread, then reports whether the service is running.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading.Tasks;
using TordaRen.Common.AppPaths;
using TordaRen.Contract.Enums;
using TordaRen.Core.Interfaces;
using TordaRen.Core.Interfaces.Resiliency;
using Microsoft.Extensions.Logging;

namespace TordaRen.Infrastructure.Services.Win32Service;

/// <summary>
/// A Windows service controller that manages the link between our service and the client app.
/// </summary>
public sealed class Win32ServiceHealthManager : IServiceController
{
    private readonly IServiceInformationProvider _serviceInformationProvider;
    private readonly IAppPathsProvider _appPathsProvider;
    
    private readonly ILogger<Win32ServiceHealthManager> _logger;
    
    public Win32ServiceHealthManager(
        IServiceInformationProvider serviceInformationProvider,
        IAppPathsProvider appPathsProvider,
        ILogger<Win32ServiceHealthManager> logger)
    {
        _serviceInformationProvider = serviceInformationProvider;
        _appPathsProvider = appPathsProvider;
        _logger = logger;
    }

    /// <inheritdoc/>
    public ServiceStatus GetServiceStatus()
    {
        return _serviceInformationProvider.GetServiceStatus("tordarenvpn-service");
    }
    
    /// <inheritdoc/>
    public void StartService()
    {
        // If the service is already running, no process is launched.
        if (_serviceInformationProvider.IsServiceRunning("tordarenvpn-service"))
        {
            return;
        }
        
        var exePath = _appPathsProvider.ServiceExecutablePath;

        // The "runas" verb requests elevation and takes effect only with UseShellExecute set to
        // true.
        var startProcessInfo = new ProcessStartInfo
        {
            UseShellExecute = true, 
            Verb = "runas", 
            CreateNoWindow = true, 
            WindowStyle = ProcessWindowStyle.Hidden,
            FileName = exePath,
        };

        _logger.LogInformation("Starting service process at {ServiceProcessPath}", exePath);
        using var process = Process.Start(startProcessInfo);
        // This waits for the launched process to exit, not for the service to reach Running.
        if (!process.WaitForExit(TimeSpan.FromSeconds(10)))
        {
            throw new TimeoutException("Timeout waiting for service process to exit");
        }
        if(process.ExitCode != 0)
        {
            throw new InvalidOperationException("Service process idn't return success status code");
        }
    }

    /// <inheritdoc/>
    public async Task<bool> WaitForServiceStatus(ServiceControllerStatus status, TimeSpan timeout)
    {
        var controller = new ServiceController("tordarenvpn-service");
        // WaitForStatus blocks, so it runs on a pool thread. If the timeout elapses it throws
        // System.ServiceProcess.TimeoutException, and that exception propagates to the caller.
        await Task.Run(() => controller.WaitForStatus(status, timeout)).ConfigureAwait(false);
        // The result is true only for Running, whatever status was awaited. For example, awaiting
        // Stopped returns false even when Stopped is reached.
        return GetServiceStatus() == ServiceStatus.Running;
    }
}
