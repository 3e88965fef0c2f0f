using TordaRen.Lifecycle.Events;
using Microsoft.Extensions.Logging;

namespace TordaRen.Lifecycle.Executors;

/// <summary>
/// Base engine for lifecycle hooks; deduplicates handlers and runs handlers of equal weight concurrently.
/// </summary>
/// <typeparam name="T">An implementation of <see cref="IAppEvent"/> identifying the lifecycle step.</typeparam>
public abstract class StepExecutor<T>
    where T : class, IAppEvent
{
    /// <summary>
    /// Instantiates the executor, the object holding all the callable
    /// <see cref="IAppEvent"/> objects.
    /// </summary>
    /// <param name="handlers">DI-registered collection of steps.</param>
    /// <param name="logger">Logger for executor diagnostics.</param>
    protected StepExecutor(IEnumerable<T> handlers, ILogger logger)
    {
        _handlers = handlers;
        _logger = logger;
        _completedHandlers = [];
    }

    /// <summary>
    /// Executes the collection of callable <see cref="IAppEvent"/> objects.
    /// Groups deduplicated handlers by weight, executes groups in descending weight order with
    /// handlers within each group running concurrently. Errors of a group are aggregated and rethrown
    /// as an <see cref="AggregateException"/> after all handlers of that group complete; later groups are not run.
    /// </summary>
    public async Task Execute()
    {
        var executorName = GetType().Name;

        var groupedAndOrdered = _handlers
            .GroupBy(GetWeight)
            .OrderByDescending(x => x.Key);

        foreach (var group in groupedAndOrdered)
        {
            // HashSet.Add returns false for a handler already completed or registered twice, so
            // each instance runs once; failures are removed again so a later Execute retries them.
            var completedWeightedHandlersThisPass = group
                .Where(step => _completedHandlers.Add(step))
                .ToArray();

            if (completedWeightedHandlersThisPass.Length == 0)
                continue;

            // All handlers of the group finish before errors are checked; one failure never
            // cancels its siblings.
            var reportedErrors = (await Task.WhenAll(completedWeightedHandlersThisPass.Select(GetSafeExecutor))).Where(e => e is not null).ToArray();

            // A failed group stops the loop, so lower weights never run; for weights 10 and 0, a
            // failure at 10 skips 0.
            if (reportedErrors.Length > 0)
                throw new AggregateException(reportedErrors!);

            continue;

            Task<Exception?> GetSafeExecutor(T handler) => ExecuteHandler(handler, executorName);
        }
    }

    private async Task<Exception?> ExecuteHandler(T handler, string? executorName = null)
    {
        try
        {
            await ExecuteStep(handler);
        }
        catch (Exception exception)
        {
            // Failing handlers of one group run concurrently, and HashSet is not thread-safe, so
            // removal is locked.
            lock (_completedHandlers)
            {
                _completedHandlers.Remove(handler);
            }

            // Cancellation is logged without the exception, but it is still returned and counts as
            // a group failure.
            if (exception is OperationCanceledException)
                _logger.LogError("{ExecutorName} step on {HandlerName} was cancelled", executorName, handler.GetType().Name);
            else
                _logger.LogError(exception, "Error occurred when processing {ExecutorName} step on {HandlerName}", executorName, handler.GetType().Name);

            return exception;
        }

        return null;
    }

    /// <summary>
    /// Handlers that do not override Weight default to 0 and share one group.
    /// </summary>
    private static int GetWeight(IAppEvent step) => step.Weight;

    /// <summary>Executes the callable event.</summary>
    /// <param name="step">The callable lifecycle event.</param>
    /// <returns>Returns a <see cref="Task"/>.</returns>
    protected abstract Task ExecuteStep(T step);

    private readonly IEnumerable<T> _handlers;
    private readonly ILogger _logger;
    private readonly HashSet<T> _completedHandlers;
}
