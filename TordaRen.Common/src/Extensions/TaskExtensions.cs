using Microsoft.Extensions.Logging;

namespace TordaRen.Common.Extensions;

public static class TaskExtensions
{
    /// <summary>
    /// Returns the task it was given, so a call site may also discard it with <c>_ =</c>.
    /// </summary>
    public static Task SafeIgnore(this Task task, ILogger logger, LogLevel logLevel = LogLevel.Error)
    {
        // Only faulted tasks are logged. Success and cancellation pass silently, so Exception is
        // never null inside.
        _ = task.ContinueWith(
            t =>
            {
                var ex = t.Exception!.Flatten();
                logger.Log(logLevel, ex, "Exception ignored in fire-and-forget task");
            },
            TaskContinuationOptions.OnlyOnFaulted);
        return task;
    }
}
