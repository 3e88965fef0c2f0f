/*
 * Carries out hosting requests against this service's own Windows service entry. It reports
 * readiness, stops the service through ServiceController, and sets the start mode by writing the
 * Start value under the service's registry key. None of the methods awaits anything; each finishes
 * synchronously and returns a completed task.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using TordaRen.Build.Variables;
using TordaRen.Rpc.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace TordaRen.Service.Features.ServiceSettings;

/// <summary>
/// Implements hosting operations that modify this service's registry settings.
/// </summary>
public class HostingSettingsService : IHostingSettingsService
{
    private readonly ILogger<HostingSettingsService> _logger;

    private const string RegistryKey = @"SYSTEM\CurrentControlSet\Services\" + BuildConfig.ServiceName;

    /// <summary>
    /// Initializes a new instance of the <see cref="HostingSettingsService" /> class.
    /// </summary>
    /// <param name="logger">Logger used to report settings errors.</param>
    public HostingSettingsService(ILogger<HostingSettingsService> logger)
    {
        _logger = logger;
    }

    /// <inheritdoc />
    public Task<bool> IsServiceReady(CancellationToken cancellationToken)
    {
        // Returns true whatever state the callout driver is in.
        return Task.FromResult(true);
    }

    /// <inheritdoc />
    public Task StopService(CancellationToken cancellationToken)
    {
        try
        {
            // Looked up by name among all installed services, so a missing service gives null and
            // nothing is stopped.
            var serviceName = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == BuildConfig.ServiceName);

            // Stop sends the request without waiting for the service to reach Stopped; any failure
            // is logged and not rethrown.
            serviceName?.Stop();
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Unable to stop service");
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task SetServiceStartType(bool autoStart, CancellationToken cancellationToken)
    {
        // Opened writable under HKLM; if the key does not exist, OpenSubKey returns null and the
        // method does nothing.
        using var key = Registry.LocalMachine.OpenSubKey(RegistryKey, true);

        // ServiceStartMode.Automatic is 2 and Manual is 3, the same numbers the Start value
        // stores, so autoStart true writes 2. The value is written straight to the registry
        // instead of through the service control manager.
        key?.SetValue("Start",
            autoStart ? (int)ServiceStartMode.Automatic : (int)ServiceStartMode.Manual,
            RegistryValueKind.DWord);

        return Task.CompletedTask;
    }
}
