using TordaRen.Build.Variables;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using WixToolset.BootstrapperApplicationApi;

namespace TordaRen.Installer.Bootstrapper.App;

/// <summary>
/// Class for silent runner
/// </summary>
public sealed class SilentRunner : IDisposable
{
    /// <summary>
    /// Reference for BootstrapperApp
    /// </summary>
    private readonly BootstrapperApp _bootstrapper;

    /// <summary>
    /// Queue for progress (so we don't lose any due to IPC delay)
    /// </summary>
    private readonly ConcurrentQueue<int> _progressQueue = new();

    /// <summary>
    /// Cancellation token source for pipe server
    /// </summary>
    private readonly CancellationTokenSource _pipeServerCts = new();

    /// <summary>
    /// Event to track whether the install has completed
    /// </summary>
    private readonly ManualResetEventSlim _completeInstallEvent = new();

    /// <summary>
    /// Event to track whether the report has completed
    /// </summary>
    private readonly ManualResetEventSlim _completeReportEvent = new();

    /// <summary>
    /// Amount of progress phases, cached data and executed data have one phase each
    /// </summary>
    private int _progressPhazes;

    /// <summary>
    /// Progress value for cached data
    /// </summary>
    private int _cacheProgress;

    /// <summary>
    /// Progress value for executed data
    /// </summary>
    private int _executeProgress;

    /// <summary>
    /// Initializes a new instance of the <see cref="SilentRunner"/> class.
    /// </summary>
    /// <param name="bootstrapper">Bootstrapper to run the engine for.</param>
    public SilentRunner(BootstrapperApp bootstrapper)
    {
        _bootstrapper = bootstrapper;

        // All handlers must be removed in Dispose, because the bootstrapper outlives this runner.
        _bootstrapper.PlanComplete += OnPlanComplete;
        _bootstrapper.ApplyComplete += OnApplyComplete;

        _bootstrapper.ApplyBegin += OnApplyBegin;

        _bootstrapper.CacheAcquireProgress += OnCacheAcquireProgress;
        _bootstrapper.CacheContainerOrPayloadVerifyProgress += OnCacheContainerOrPayloadVerifyProgress;
        _bootstrapper.CachePayloadExtractProgress += OnCachePayloadExtractProgress;
        _bootstrapper.CacheVerifyProgress += OnCacheVerifyProgress;
        _bootstrapper.CacheComplete += OnCacheComplete;

        _bootstrapper.ExecuteProgress += OnExecuteProgress;
    }

    /// <summary>
    /// Initiates running the installer bootstrapper
    /// </summary>
    public void Run()
    {
        // Started without awaiting so the pipe listens while planning and applying run.
        _ = RunPipeServer(_pipeServerCts.Token);

        var action = _bootstrapper.Action;
        _bootstrapper.Engine.Plan(action);
        _completeInstallEvent.Wait();
        // Waits for the reporter too, so queued progress is written before Run returns.
        _completeReportEvent.Wait();
    }

    /// <summary>
    /// Runs the pipe server and writes total progress to connected clients.
    /// </summary>
    /// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
    private async Task RunPipeServer(CancellationToken cancellationToken)
    {
        try
        {
            using var server = new NamedPipeServerStream(
                BuildConfig.ProgressTrackingPipeName, PipeDirection.Out,
                1, PipeTransmissionMode.Message, PipeOptions.Asynchronous);

            // If no client ever connects, cancellation ends the wait with an exception and the
            // finally still signals completion.
            await server.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
            using var writer = new BinaryWriter(server);

            // After cancellation the loop keeps going until the queue is empty, so the final
            // percentages are not dropped.
            while (server.IsConnected && (!cancellationToken.IsCancellationRequested || !_progressQueue.IsEmpty))
            {
                if (_progressQueue.TryDequeue(out var progress))
                {
                    writer.Write(progress);
                    writer.Flush();
                }
                else
                {
                    // Short poll interval, because the queue offers no wait for new items.
                    await Task.Delay(10).ConfigureAwait(false);
                }
            }

            using var localCts = new CancellationTokenSource(TimeSpan.FromMilliseconds(100));
            // Drain is bounded by a 100 ms token so a reader that stops reading cannot block exit
            // forever.
            await Task.WhenAny(Task.Run(server.WaitForPipeDrain), Task.Delay(Timeout.Infinite, localCts.Token)); // drain the pipe
        }
        finally
        {
            // Always set, even on errors, so Run never waits forever.
            _completeReportEvent.Set();
        }
    }

    /// <summary>
    /// Method for running the installation after the plan has been completed. If UAC is required, it will be triggered in this thread.
    /// </summary>
    /// <param name="e">Event args for plan event.</param>
    private void OnPlanComplete(object sender, PlanCompleteEventArgs e)
    {
        // A failed plan ends the run with its status, as a failed apply does; apply is not started.
        if (e.Status < 0)
        {
            _bootstrapper.Engine.Quit(ToExitCode(e.Status, ApplyRestart.None));
            _pipeServerCts.Cancel();
            _completeInstallEvent.Set();
            return;
        }

        var thread = new Thread(() =>
        {
            // Apply needs a window handle for elevation prompts; a hidden window on a dedicated
            // STA thread supplies one.
            var windowHandle = new WindowInteropHelper(new Window()).EnsureHandle();
            _bootstrapper.Engine.Apply(windowHandle);
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    /// <summary>
    /// Triggered when the bootstrapper has been run
    /// </summary>
    private void OnApplyComplete(object sender, ApplyCompleteEventArgs e)
    {
        // The exit code is set before cancelling the pipe, so the reporter finishes after the
        // result is decided.
        _bootstrapper.Engine.Quit(ToExitCode(e.Status, e.Restart));
        _pipeServerCts.Cancel();
        _completeInstallEvent.Set();
    }

    /// <summary>
    /// Converts a status code to an exit code
    /// </summary>
    private static int ToExitCode(int status, ApplyRestart restart)
    {
        // Success gives 0, or 3010 when a restart is required. HRESULTs wrapping Win32 errors
        // (upper 16 bits 0x8007) reduce to the Win32 code, e.g. 0x80070005 becomes 5; other
        // failures pass through unchanged.
        return status >= 0
            ? restart == ApplyRestart.RestartRequired ? 3010 : 0
            : (status >>> 16) == 0x8007 ? status & 0xFFFF : status;
    }

    /// <summary>
    /// Triggered when the bootstrapper applies
    /// </summary>
    private void OnApplyBegin(object sender, ApplyBeginEventArgs e)
    {
        // Set before any cache or execute progress arrives, so it is the divisor for totals.
        _progressPhazes = e.PhaseCount;
    }

    /// <summary>
    /// Triggered when caching has acquired progress
    /// </summary>
    private void OnCacheAcquireProgress(object sender, CacheAcquireProgressEventArgs e)
    {
        OnCacheProgress(e);
    }

    /// <summary>
    /// Triggered when caching has verified progress
    /// </summary>
    private void OnCacheContainerOrPayloadVerifyProgress(object sender, CacheContainerOrPayloadVerifyProgressEventArgs e)
    {
        OnCacheProgress(e);
    }

    /// <summary>
    /// Triggered when caching has extracted progress
    /// </summary>
    private void OnCachePayloadExtractProgress(object sender, CachePayloadExtractProgressEventArgs e)
    {
        OnCacheProgress(e);
    }

    /// <summary>
    /// Triggered when caching has verified progress
    /// </summary>
    private void OnCacheVerifyProgress(object sender, CacheVerifyProgressEventArgs e)
    {
        OnCacheProgress(e);
    }

    /// <summary>
    /// Triggered when caching has completed
    /// </summary>
    private void OnCacheComplete(object sender, CacheCompleteEventArgs e)
    {
        // Forced to 100 because the last progress event may report less than full.
        _cacheProgress = 100;
        TrackTotalProgress();
    }

    /// <summary>
    /// Common method for handling cache progress
    /// </summary>
    private void OnCacheProgress(CacheProgressBaseEventArgs e)
    {
        _cacheProgress = e.OverallPercentage;
        TrackTotalProgress();
    }

    /// <summary>
    /// Triggered when execution has progress
    /// </summary>
    private void OnExecuteProgress(object sender, ExecuteProgressEventArgs e)
    {
        _executeProgress = e.OverallPercentage;
        TrackTotalProgress();
    }

    /// <summary>
    /// Tracks total progress and writes it to the pipe.
    /// </summary>
    private void TrackTotalProgress()
    {
        // Averages the phase percentages, e.g. cache 100 and execute 40 over 2 phases gives 70;
        // with 1 phase the sum can exceed 100.
        var totalProgress = (_cacheProgress + _executeProgress) / _progressPhazes;
        _progressQueue.Enqueue(totalProgress);
    }

    /// <summary>
    /// Method for cleanup
    /// </summary>
    public void Dispose()
    {
        _bootstrapper.PlanComplete -= OnPlanComplete;
        _bootstrapper.ApplyComplete -= OnApplyComplete;

        _bootstrapper.ApplyBegin -= OnApplyBegin;

        _bootstrapper.CacheAcquireProgress -= OnCacheAcquireProgress;
        _bootstrapper.CacheContainerOrPayloadVerifyProgress -= OnCacheContainerOrPayloadVerifyProgress;
        _bootstrapper.CachePayloadExtractProgress -= OnCachePayloadExtractProgress;
        _bootstrapper.CacheVerifyProgress -= OnCacheVerifyProgress;
        _bootstrapper.CacheComplete -= OnCacheComplete;

        _bootstrapper.ExecuteProgress -= OnExecuteProgress;
    }
}
