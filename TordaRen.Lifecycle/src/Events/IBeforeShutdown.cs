namespace TordaRen.Lifecycle.Events;

/// <summary>
/// Defines a handler executed before the application shuts down.
/// </summary>
public interface IBeforeShutdown : IAppEvent
{
    /// <summary>
    /// Runs in descending weight order; a failing group skips lighter handlers.
    /// </summary>
    Task OnBeforeShutdown();
}
