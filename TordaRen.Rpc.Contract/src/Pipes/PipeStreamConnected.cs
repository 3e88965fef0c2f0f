/*
 * Pairs a connected pipe with its peer's info and tracks whether it has expired, has broken, or is
 * held by a caller. Exclusive use comes from TryEnter and ends when the returned wrapper calls
 * Release.
 */
using TordaRen.Rpc.Contract.Common;

namespace TordaRen.Rpc.Contract.Pipes;

public sealed class PipeStreamConnected: IDisposable
{
    public PipeStreamConnected(in PipeStream stream, in ProcessLogInfo foreignInfo)
    {
        Stream = stream;
        ForeignInfo = foreignInfo;
    }

    public PipeStream Stream { get; }
    /// <summary>
    /// With no expiry set, the connection never counts as expired.
    /// </summary>
    public bool IsExpired => _expiresAt.HasValue && _expiresAt <= DateTime.UtcNow;
    
    private DateTime? _expiresAt;
    private int _isBroken;
    /// <summary>
    /// CompareExchange writes back the value it read, so this is an atomic read of the flag.
    /// </summary>
    public bool IsBroken => Interlocked.CompareExchange(ref _isBroken, _isBroken, 1) == 1;

    public ProcessLogInfo ForeignInfo { get; }
    private int _isUsed;

    public void Dispose() => Stream.Dispose();
    public void ExpireAfter(TimeSpan timeToLive) => _expiresAt = DateTime.UtcNow + timeToLive;

    internal void SetBroken() => Interlocked.Exchange(ref _isBroken, 1);

    internal void Release() => Interlocked.Exchange(ref _isUsed, 0);
    /// <summary>
    /// Only the caller that flips 0 to 1 gets a wrapper. Everyone else gets null until Release
    /// resets the flag.
    /// </summary>
    internal PipeStreamExclusive? TryEnter() => Interlocked.CompareExchange(ref _isUsed, 1, 0) == 0 ? new PipeStreamExclusive(this) : null;
}
