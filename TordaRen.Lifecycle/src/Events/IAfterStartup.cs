namespace TordaRen.Lifecycle.Events;

/// <summary>
/// Identifies an event that runs after startup.
/// </summary>
public interface IAfterStartup : IAppEvent
{
    /// <summary>
    /// Called after the application has been started. Use this method to warm up caches or initiate startup processing.
    /// </summary>
    Task OnAfterStartup();
}
