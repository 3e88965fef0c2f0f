namespace TordaRen.Common;

/// <summary>
/// Takes a disposable out of a shared field in one atomic step, so concurrent callers never dispose the same
/// instance twice or leave a disposed one in the field.
/// </summary>
public static class AtomicDispose
{
    public static void SwapAndDispose<T>(ref T? field) where T : class, IDisposable =>
        Interlocked.Exchange(ref field, null)?.Dispose();

    /// <summary>
    /// Puts <paramref name="replacement"/> in the field, then cancels and disposes the source it held.
    /// </summary>
    public static void SwapCancelAndDispose(ref CancellationTokenSource? field, CancellationTokenSource? replacement = null)
    {
        var previous = Interlocked.Exchange(ref field, replacement);
        if (previous is null)
            return;

        try
        {
            previous.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // Already disposed by its owner; nothing left to cancel.
        }
        previous.Dispose();
    }
}
