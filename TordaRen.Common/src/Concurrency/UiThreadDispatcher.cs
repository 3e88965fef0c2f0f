/*
 * Runs actions on a captured UI synchronization context: at once when it is not yet initialized or
 * the caller is already on the UI thread, and queued otherwise.
 */
namespace TordaRen.Common.Concurrency;

public static class UiThreadDispatcher
{
    private static SynchronizationContext? _uiContext;
    private static int _uiThreadId;

    /// <summary>
    /// Call this on the UI thread, because that thread's id is recorded for Post to compare
    /// against.
    /// </summary>
    public static void Initialize(SynchronizationContext uiContext)
    {
        _uiContext = uiContext;
        _uiThreadId = Environment.CurrentManagedThreadId;
    }

    public static void Post(Action action)
    {
        var context = _uiContext;
        if (context is null || Environment.CurrentManagedThreadId == _uiThreadId)
        {
            action();
            return;
        }

        context.Post(static state => ((Action)state!)(), action);
    }
}
