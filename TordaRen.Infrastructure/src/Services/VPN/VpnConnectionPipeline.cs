using TordaRen.Common;
using TordaRen.Common.Concurrency;
using TordaRen.Core.Interfaces.Diagnostics;
using TordaRen.Core.Interfaces.VPN;
using TordaRen.Contract.Entities.Connection;
using Microsoft.Extensions.Logging;

namespace TordaRen.Infrastructure.Services.VPN;

/// <summary>
/// Runs registered behaviors as a chain for each connect; only one run holds the execution slot at
/// a time and a new run cancels the previous one.
/// </summary>
public sealed class VpnConnectionPipeline : IVpnConnectionPipeline
{
    private readonly IVpnPhaseContext _phaseContext;
    /// <summary>
    /// Order of registration is the order of execution; the chain indexes this list directly, so it
    /// needs at least one behavior before Execute is called.
    /// </summary>
    private readonly List<IVpnConnectionBehavior> _behaviors;
    private readonly AsyncLock _executionLock;
    private readonly ExclusiveTokenSource _tokenSource;
    private readonly IErrorLogReporter _errorLogReporter;
    private readonly ILogger<VpnConnectionPipeline> _logger;
    // The run currently on the execution slot, or null. Read only by Cancel() —
    // Execute()'s finally clears it while still holding the slot by design.
    private Task<VpnConnectPipelineResult>? _currentRun;

    public VpnConnectionPipeline(
        IErrorLogReporter errorLogReporter,
        IVpnPhaseContext phaseContext,
        ILogger<VpnConnectionPipeline> logger)
    {
        _errorLogReporter = errorLogReporter;
        _phaseContext = phaseContext;
        _logger = logger;

        _behaviors = [];
        _executionLock = new AsyncLock();
        _tokenSource = new ExclusiveTokenSource();
    }

    public void Use(IVpnConnectionBehavior behavior)
    {
        _behaviors.Add(behavior);
    }

    /// <summary>
    /// Runs every registered behavior in order as a continuation chain, inside a
    /// single connect phase scope.
    ///
    /// The chain is also the exception containment boundary: no matter what a
    /// behavior throws — cancellation included — the entry point always resolves
    /// to a result instead of throwing.
    /// </summary>
    public async Task<VpnConnectPipelineResult> Execute(VpnConnectionContext context)
    {
        // Starts as None so the cancellation filter below reads false if obtaining the fresh token
        // itself throws.
        var freshToken = CancellationToken.None;
        try
        {
            // A fresh token cancels any previous run and keeps an earlier Cancel()
            // from affecting this run.
            freshToken = _tokenSource.CancelAndGetFreshToken();

            // Waiting on the lock with the fresh token lets a newer run or Cancel() abandon this
            // wait, which surfaces as OperationCanceledException and resolves to failure.
            using (await _executionLock.LockAsync(freshToken))
            {
                // Cancel() can land after the lock was acquired but before this run
                // starts. Honor it with the same result an in-run cancel produces.
                if (freshToken.IsCancellationRequested)
                {
                    return new VpnConnectPipelineResult.FailureVpnConnectPipelineResult();
                }

                Task<VpnConnectPipelineResult> runTask = RunPipeline(context, freshToken);
                // Published before awaiting so Cancel() can await this exact run until it
                // resolves.
                _currentRun = runTask;
                try
                {
                    return await runTask;
                }
                finally
                {
                    _currentRun = null;
                }
            }
        }
        // Belt and braces over RunPipeline, which also resolves every exception
        // to a value.
        catch (OperationCanceledException) when (freshToken.IsCancellationRequested)
        {
            return new VpnConnectPipelineResult.FailureVpnConnectPipelineResult();
        }
        catch (Exception ex)
        {
            // RunPipeline resolves every run-time exception to a value, so this is
            // a lock/startup failure.
            _logger.LogError(ex, "Failed to enter the VPN connect pipeline");
            return new VpnConnectPipelineResult.FailureVpnConnectPipelineResult();
        }
    }

    /// <summary>
    /// Cancels the run owned by this pipeline's current token. Resolves once the
    /// active run has resolved.
    /// </summary>
    public async Task Cancel()
    {
        try
        {
            _tokenSource.Cancel();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception while cancelling the VPN connect pipeline");
        }

        // Await the active run so a caller can tell when it has actually resolved.
        Task<VpnConnectPipelineResult>? runningRun = _currentRun;
        if (runningRun is not null)
        {
            // RunPipeline never throws, so this await only waits for resolution and does not
            // rethrow into the caller.
            await runningRun.ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Drives one full run: opens the phase scope, walks the behavior chain and
    /// resolves every exception — cancellation included — to a value, so Cancel()
    /// can await completion and the slot is always released.
    /// </summary>
    private async Task<VpnConnectPipelineResult> RunPipeline(
        VpnConnectionContext context, CancellationToken ct)
    {
        try
        {
            // The phase scope wraps the behavior chain so it covers the whole
            // connect run.
            using (_phaseContext.BeginPhase("connect"))
            {
                ReportConnectRequested(context);
                // The awaited result is the first behavior's; each behavior decides whether to
                // call its continuation.
                return await Execute(context, index: 0, ct);
            }
        }
        // Cancellation of this pipeline's own run.
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return new VpnConnectPipelineResult.FailureVpnConnectPipelineResult();
        }
        catch (Exception ex)
        {
            // An unhandled exception in the chain must not crash the app host.
            _logger.LogError(ex, "Unhandled exception escaped the VPN connect pipeline");
            _errorLogReporter.Report("connection_failed", new Dictionary<string, object?>
            {
                ["message"] = "Unhandled exception escaped the connect pipeline",
                ["error"] = ex.Message
            });
            return new VpnConnectPipelineResult.FailureVpnConnectPipelineResult();
        }
    }

    /// <summary>
    /// Invokes the behavior at <paramref name="index"/>, handing it the next
    /// behavior in the chain as its continuation.
    /// </summary>
    private Task<VpnConnectPipelineResult> Execute(
        VpnConnectionContext context, int index, CancellationToken ct)
    {
        // There is no bounds check: the last behavior must not call its continuation, or indexing
        // past the end throws and the run resolves to failure.
        return _behaviors[index].Execute(
            context,
            token => Execute(context, index + 1, token),
            ct);
    }

    /// <summary>
    /// Emits the <c>connect_requested</c> event with the requested target.
    /// </summary>
    private void ReportConnectRequested(VpnConnectionContext context)
    {
        var data = new Dictionary<string, object?>
        {
            ["trigger"] = "connect"
        };

        // Any other parameter kind, including null, leaves only the trigger entry.
        switch (context.ConnectParameters)
        {
            case ConnectParameters.City city:
                data["target_city"] = city.CityCode;
                break;
            case ConnectParameters.Country country:
                data["target_country"] = country.CountryCode;
                break;
            case ConnectParameters.Smart:
                data["fastest"] = true;
                break;
        }

        _errorLogReporter.Log("connect_requested", data);
    }
}
