/*
 * Combines arrays of tasks: running an action on each result, reordering tasks by completion, or
 * awaiting in order until a result matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TordaRen.Rpc.Contract.Extensions;

internal static class TaskExtensions
{
    public static async Task ProcessWith<T>(this Task<T>[] wrapped, Action<T> action)
    {
        // Each continuation reads t.Result, so a faulted input faults its continuation and WhenAll
        // rethrows.
        await Task.WhenAll( wrapped.Select(w => w.ContinueWith( t => action(t.Result)))).ConfigureAwait(false);
    }
 
    public static Task<T>[] Interleaved<T>(this Task<T>[] tasks, CancellationToken cancellationToken)
    {
        var buckets = new TaskCompletionSource<T>[tasks.Length];
        var results = new Task<T>[buckets.Length];
        for (var i = 0; i < buckets.Length; i++)
        {
            buckets[i] = new TaskCompletionSource<T>();
            results[i] = buckets[i].Task;
        }
 
        var nextTaskIndex = -1;
        foreach (var task in tasks)
            task.ContinueWith(completed =>
                {
                    // Slots are claimed in completion order, so if the second task finishes first,
                    // its result fills results[0].
                    var bucket = buckets[Interlocked.Increment(ref nextTaskIndex)];
                    try
                    {
                        _ = bucket.TrySetResult(completed.Result);
                    }
                    catch (AggregateException e)
                    {
                        // Reading Result wraps a fault or cancellation in an AggregateException;
                        // flattening passes its inner exceptions to the bucket.
                        bucket.TrySetException(e.Flatten().InnerExceptions);
                    }
                    catch (Exception e)
                    {
                        bucket.TrySetException(e);
                    }
                },
                cancellationToken,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default).ConfigureAwait(false);

        return results;
    }
    
    internal static async Task<(T, Task<T>[] )> UnwrapFirst<T>(this Task<T>[] wrapped, Predicate<T> condition, CancellationTokenSource cancelSource)
    {
        var rest = new List<Task<T>>();
        T resultFinal = default!;

        foreach (var task in wrapped)
        {
            if (resultFinal is not null)
            {
                rest.Add(task);
                continue;
            }

            // Tasks are awaited in array order, so a slow early task delays checking later ones
            // even if those have already finished.
            var result = await task.ConfigureAwait(false);
            
            if (condition(result))
            {
                // Cancels the shared source so remaining work can stop; later tasks go into rest
                // without being awaited.
                cancelSource.Cancel();
                resultFinal = result;
            }
        }

        // If nothing matches, the result is default and rest is empty.
        return (resultFinal, rest.ToArray());
    }
}
