using TordaRen.Lifecycle.Events;
using Microsoft.Extensions.Logging;

namespace TordaRen.Lifecycle.Executors;

/// <summary>
/// Runs once the host has completed startup; dispatches registered <see cref="IAfterStartup"/> handlers.
/// </summary>
public sealed class AfterStartupExecutor : StepExecutor<IAfterStartup>
{
    /// <summary>
    /// Initializes the executor with all registered <see cref="IAfterStartup"/> handlers.
    /// </summary>
    /// <param name="afterStartupHandlers">DI-provided enumerable of registered <see cref="IAfterStartup"/> implementations; must be non-null.</param>
    /// <param name="logger">Logger instance; must be non-null.</param>
    public AfterStartupExecutor(IEnumerable<IAfterStartup> afterStartupHandlers, ILogger<AfterStartupExecutor> logger)
        : base(afterStartupHandlers, logger)
    {
    }

    /// <inheritdoc />
    protected override Task ExecuteStep(IAfterStartup step) => step.OnAfterStartup();
}
