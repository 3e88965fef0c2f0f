using Microsoft.Extensions.Logging;

namespace TordaRen.Core.Networking;

/// <summary>
/// Remembers whether the last endpoint load failed, so that a wake after internet access is
/// restored can retry that load.
/// </summary>
public sealed class FailedLoadRetryGate
{
    private readonly string _endpointsName;
    private readonly ILogger _logger;
    /// <summary>
    /// Volatile so that an outcome written on one thread is seen by the wake check on another
    /// without a lock.
    /// </summary>
    private volatile bool _needsReload;

    public FailedLoadRetryGate(string endpointsName, ILogger logger)
    {
        _endpointsName = endpointsName;
        _logger = logger;
    }

    /// <summary>Records outcome of a finished endpoint load.</summary>
    public void RecordLoadOutcome(bool loaded)
    {
        _needsReload = !loaded;
    }

    /// <summary>
    /// True when internet access is available and the last recorded load failed.
    /// </summary>
    public bool ShouldRetryAfterConnectivityRestored(bool hasInternetAccess)
    {
        // The flag is not cleared here, so this keeps returning true until a later load records
        // success.
        if (!hasInternetAccess || !_needsReload)
        {
            return false;
        }

        _logger.LogInformation(
            "Internet access restored, retrying the failed {Endpoints} load",
            _endpointsName);
        return true;
    }
}
