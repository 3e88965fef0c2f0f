/*
 * Lets callers apply Unwrap or UnwrapAs directly to an asynchronous Result. Each method awaits the
 * task without capturing the synchronization context, then passes the result and callbacks
 * unchanged to the synchronous counterpart.
 */
using TordaRen.Rpc.Contract.Pipes;

namespace TordaRen.ProcessCommunication.Common.Extensions;

public static class ResultAsyncExtensions
{
    public static async Task<TValue> UnwrapAsync<TValue, TError>(
        this Task<Result<TValue, TError>> resultAsync,
        Func<TError, TValue> tryRecover)
    {
        Result<TValue, TError> result = await resultAsync.ConfigureAwait(false);
        return result.Unwrap(tryRecover);
    }

    public static async Task<TResult> UnwrapAsAsync<TValue, TError, TResult>(
        this Task<Result<TValue, TError>> resultAsync,
        Func<TValue, TResult> transform,
        Func<TError, TResult> tryRecover)
    {
        Result<TValue, TError> result = await resultAsync.ConfigureAwait(false);
        return result.UnwrapAs(transform, tryRecover);
    }
}
