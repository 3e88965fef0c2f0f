using Microsoft.Extensions.Logging;

namespace TordaRen.Service.Features.SplitTunneling.PerRoute;

/// <summary>
/// While the tunnel is up and domains are among the split-tunnel entries, asks for a refresh at a fixed
/// interval, so addresses a domain moves to get routes too.
/// </summary>
internal sealed class SplitTunnelDomainMonitor(ILogger<SplitTunnelDomainMonitor> logger) : IDisposable
{
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(5);

    private readonly Lock _lock = new();
    private CancellationTokenSource? _cts;

    public void Start(Func<CancellationToken, Task> refresh)
    {
        var cts = new CancellationTokenSource();
        lock (_lock)
        {
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = cts;
        }

        _ = Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(Interval);
            try
            {
                while (await timer.WaitForNextTickAsync(cts.Token).ConfigureAwait(false))
                {
                    try
                    {
                        await refresh(cts.Token).ConfigureAwait(false);
                    }
                    catch (Exception e) when (e is not OperationCanceledException)
                    {
                        logger.LogWarning(e, "Split tunnel: domain refresh failed");
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Stopped.
            }
        });
    }

    public void Stop()
    {
        lock (_lock)
        {
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;
        }
    }

    public void Dispose() => Stop();
}
