using Microsoft.Extensions.Logging;

namespace TordaRen.Service.Core.Common;

/// <summary>
/// Provides methods for maintaining and controlling active network connections.
/// </summary>
public class ConnectionKeeper(ILogger<ConnectionKeeper> logger)
{
    private readonly ILogger<ConnectionKeeper> _logger = logger;
    /// <summary>
    /// Replaced on every cancellation, so callers must fetch a fresh token after
    /// CancelCurrentConnection.
    /// </summary>
    private CancellationTokenSource _cts = new();

    public Task? ConnectionTask { get; set; }

    /// <summary>
    /// Cancels the token, swaps in a new source, then waits for the running task; cancellation
    /// exceptions are expected and ignored, other failures are logged, never rethrown.
    /// </summary>
    public async Task CancelCurrentConnection()
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        _cts.Cancel();
        // Any token already handed out stays cancelled; the new source serves only later calls to
        // GetCancellationToken.
        _cts.Dispose();
        _cts = new CancellationTokenSource();
        try
        {
            if (ConnectionTask != null)
            {
                await ConnectionTask;
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Connection task failed: ");
        }
        finally
        {
            sw.Stop();
        }

        ConnectionTask = null;
        _logger.LogInformation("Connection cancelled in {ElapsedMilliseconds}ms", sw.ElapsedMilliseconds);
    }

    public CancellationToken GetCancellationToken()
    {
        return _cts.Token;
    }
}
