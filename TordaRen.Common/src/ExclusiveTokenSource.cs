namespace TordaRen.Common;

/// <summary>
/// One current cancellation token at a time: asking for a fresh one cancels the token handed out before, so
/// the newest operation supersedes any still running.
/// </summary>
public sealed class ExclusiveTokenSource : IDisposable
{
    private readonly Lock _lock = new();
    private CancellationTokenSource _current = new();
    private bool _disposed;

    public CancellationToken Token
    {
        get
        {
            lock (_lock)
                return _current.Token;
        }
    }

    public bool IsCancellationRequested => Token.IsCancellationRequested;

    public void Cancel()
    {
        lock (_lock)
            _current.Cancel();
    }

    public Task CancelAsync()
    {
        lock (_lock)
            return _current.CancelAsync();
    }

    /// <summary>
    /// Cancels the current token and returns its replacement.
    /// </summary>
    public CancellationToken CancelAndGetFreshToken()
    {
        CancellationTokenSource previous;
        CancellationToken fresh;
        lock (_lock)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            previous = _current;
            _current = new CancellationTokenSource();
            fresh = _current.Token;
        }

        previous.Cancel();
        previous.Dispose();
        return fresh;
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed)
                return;
            _disposed = true;
            _current.Cancel();
            _current.Dispose();
        }
    }
}
