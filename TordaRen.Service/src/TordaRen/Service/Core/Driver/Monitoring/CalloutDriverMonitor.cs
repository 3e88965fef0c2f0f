/*
 * Keeps the callout driver running for the life of the service and reports whether it is running.
 * After startup it tries once to install and start the driver. It then runs a background loop that
 * checks the driver's service status every three seconds, raises ReadinessChanged when that status
 * flips, and retries the install and start while the driver is not running. Shutdown cancels the
 * shared token and waits up to one poll interval for the loop, and Dispose cancels the token and
 * releases its source.
 */
using System;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using TordaRen.Lifecycle.Events;
using TordaRen.Service.Core.Driver.Installation;
using Microsoft.Extensions.Logging;

namespace TordaRen.Service.Core.Driver.Monitoring;

/// <summary>
///     Monitors driver state periodically.
/// </summary>
public sealed class CalloutDriverMonitor : ICalloutDriverMonitor, IAfterStartup, IBeforeShutdown, IDisposable
{
    private readonly CancellationTokenSource _cts;
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(3);

    private ICalloutDriverService _driverService;
    private ILogger<CalloutDriverMonitor> _logger;
    private Task _executingTask;
    /// <summary>
    /// Written only by the poll loop and read from other threads through IsReady, so it is
    /// volatile. It starts false and stays false until a poll sees a running driver.
    /// </summary>
    private volatile bool _isReady;
    private bool _disposed;

    public CalloutDriverMonitor(ICalloutDriverService driverService, ILogger<CalloutDriverMonitor> logger)
    {
        _driverService = driverService;
        _logger = logger;
        _cts = new CancellationTokenSource();
    }

    int IAppEvent.Weight => 1;

    /// <inheritdoc />
    public bool IsReady => _isReady;

    /// <inheritdoc />
    public event Action<bool> ReadinessChanged;

    /// <summary>
    /// A setup failure is logged and swallowed, so startup continues and the loop retries later.
    /// The loop is started without awaiting it, so this method returns at once; the logged ready
    /// value is still false because only the loop sets it.
    /// </summary>
    public Task OnAfterStartup()
    {
        try
        {
            _driverService.EnsureWorking();
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "CalloutDriverMonitor: initial driver setup failed");
        }

        _logger.LogInformation("CalloutDriverMonitor: initial state ready={IsReady}", _isReady);
        _executingTask = PollLoop(_cts.Token);
        return Task.CompletedTask;
    }

    public async Task OnBeforeShutdown()
    {
        // Null when startup never ran, so there is no loop to stop.
        if (_executingTask == null) return;

        _logger.LogInformation("CalloutDriverMonitor: stopping background loop...");

        try
        {
            try
            {
                await _cts.CancelAsync();
            }
            catch (Exception e)
            {
                _logger.LogError(e, "CalloutDriverMonitor: error during cancellation signaling");
            }
        }
        finally
        {
            // The wait is capped at one poll interval; on timeout the loop task keeps running and
            // only a warning is logged.
            var timeoutTask = Task.Delay(PollInterval);
            var completedTask = await Task.WhenAny(_executingTask, timeoutTask);

            if (completedTask == timeoutTask)
                _logger.LogWarning("CalloutDriverMonitor: shutdown timed out waiting for background task to finish");
            else
                _logger.LogInformation("CalloutDriverMonitor: background loop stopped successfully");
        }
    }

    private async Task PollLoop(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // Waiting first means the first status check comes three seconds after startup.
                // Cancellation during the wait throws OperationCanceledException, which ends the
                // loop through the catch below.
                await Task.Delay(PollInterval, cancellationToken);

                // The status query blocks, so it runs on the thread pool.
                var running = await Task.Run(IsDriverRunning, cancellationToken);
                // Only a change fires the event. Starting from false, a running driver at the
                // first poll raises true once. If the driver later stops, false is raised once,
                // and the following polls retry the restart without raising again.
                if (running != _isReady)
                {
                    _isReady = running;
                    _logger.LogInformation("CalloutDriverMonitor: driver → {State}", running ? "running" : "stopped");
                    try
                    {
                        // A throwing handler is logged without stopping the loop or undoing the
                        // new state.
                        ReadinessChanged?.Invoke(running);
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e, "CalloutDriverMonitor: readiness handler failed");
                    }
                }

                // Uses the fresh status, so a restart is attempted on every poll until the driver
                // runs; a successful restart shows up in IsReady only at the next poll.
                if (!running)
                {
                    _logger.LogWarning("CalloutDriverMonitor: driver not running, attempting restart");
                    try
                    {
                        await Task.Run(_driverService.EnsureWorking, cancellationToken);
                    }
                    catch (DriverSignatureException e)
                    {
                        _logger.LogCritical(e, "CalloutDriverMonitor: driver signature rejected — retries halted. {Hint}",
                            e.Message);
                        // A rejected signature ends the loop for good because retrying cannot help
                        // before a reboot, and IsReady keeps its last value.
                        return;
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e, "CalloutDriverMonitor: restart attempt failed");
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogDebug("CalloutDriverMonitor: background loop canceled gracefully");
        }
        catch (Exception ex)
        {
            _logger.LogCritical(ex, "CalloutDriverMonitor: unhandled exception in background loop");
        }
    }

    /// <summary>
    /// Any failure to query, including a missing service, counts as not running, which leads the
    /// loop to attempt a restart.
    /// </summary>
    private static bool IsDriverRunning()
    {
        try
        {
            using var sc = new ServiceController("TordaRenCalloutDriver");
            return sc.Status == ServiceControllerStatus.Running;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Guarded so a second call does nothing; cancelling first signals a loop that is still running
    /// before its token source is released.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;

        _cts.Cancel();
        _cts.Dispose();
        _disposed = true;
    }
}
