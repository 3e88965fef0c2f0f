using TordaRen.Lifecycle.Events;
using Microsoft.Extensions.Logging;

namespace TordaRen.Lifecycle.Executors;

/// <summary>
/// Dispatches registered <see cref="IAfterInit"/> handlers once initialization has completed.
/// </summary>
public sealed class AfterInitExecutor : StepExecutor<IAfterInit>
{
    /// <summary>
    /// Initializes the executor with all registered <see cref="IAfterInit"/> handlers.
    /// </summary>
    /// <param name="afterInitHandlers">DI-provided enumerable of registered handlers; injected collection cannot be null.</param>
    /// <param name="logger">Logger instance; non-null.</param>
    public AfterInitExecutor(IEnumerable<IAfterInit> afterInitHandlers, ILogger<AfterInitExecutor> logger)
        : base(afterInitHandlers, logger)
    {
    }

    /// <inheritdoc />
    protected override Task ExecuteStep(IAfterInit step) => step.OnAfterInit();
}
