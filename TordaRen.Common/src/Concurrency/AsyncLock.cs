namespace TordaRen.Common.Concurrency;

/// <summary>
/// Lightweight async-friendly lock based on SemaphoreSlim(1,1).
/// Usage:
///   using (await _lock.LockAsync()) { ... }
/// </summary>
public sealed class AsyncLock
{
    /// <summary>
    /// Not reentrant: taking the lock again while holding it waits forever.
    /// </summary>
    private readonly SemaphoreSlim _mutex = new(1, 1);

    /// <summary>
    /// Acquire the lock. Release by disposing the returned IDisposable.
    /// </summary>
    public async Task<IDisposable> LockAsync(CancellationToken ct = default)
    {
        // If cancelled, this throws before acquiring, so there is no Releaser to dispose.
        await _mutex.WaitAsync(ct);
        return new Releaser(_mutex);
    }

    public async Task RunLocked(Func<Task> codeToRun, CancellationToken ct = default)
    {
        using (await LockAsync(ct))
        {
            await codeToRun();
        }
    }

    /// <summary>
    /// Try to acquire without blocking. Returns a disposable if acquired,
    /// or null if the lock is already held.
    /// </summary>
    public async Task<IDisposable?> TryLockAsync(CancellationToken ct = default)
    {
        var acquired = await _mutex.WaitAsync(TimeSpan.Zero, ct);
        return acquired ? new Releaser(_mutex) : null;
    }

    private sealed class Releaser(SemaphoreSlim mutex) : IDisposable
    {
        /// <summary>
        /// Dispose only once, because a second release beyond the maximum of 1 throws
        /// SemaphoreFullException.
        /// </summary>
        public void Dispose() => mutex.Release();
    }
}
