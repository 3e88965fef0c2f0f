using TordaRen.Lifecycle.Events;
using Microsoft.Extensions.Logging;

namespace TordaRen.Lifecycle.Executors;

/// <summary>
/// Executes <see cref="IBeforeShutdown"/> handlers before the application stops.
/// Errors are aggregated and rethrown according to <see cref="StepExecutor{T}.Execute"/> semantics.
/// </summary>
public sealed class BeforeShutdownExecutor : StepExecutor<IBeforeShutdown>
{
    /// <summary>
    /// Initializes the executor with all registered <see cref="IBeforeShutdown"/> handlers.
    /// </summary>
    /// <param name="handlers">DI-provided enumerable of registered handlers; must be non-null.</param>
    /// <param name="logger">Logger instance; must be non-null.</param>
    public BeforeShutdownExecutor(IEnumerable<IBeforeShutdown> handlers, ILogger<BeforeShutdownExecutor> logger)
        : base(handlers, logger)
    {
    }

    /// <inheritdoc />
    protected override Task ExecuteStep(IBeforeShutdown step) => step.OnBeforeShutdown();
}
