namespace TordaRen.Lifecycle.Events;

/// <summary>
/// Defines a handler executed after application initialization.
/// </summary>
public interface IAfterInit : IAppEvent
{
    /// <summary>
    /// Called after the application has been initialized.
    /// Use this method to warm up caches or initiate other post-initialization processing.
    /// </summary>
    Task OnAfterInit();
}
