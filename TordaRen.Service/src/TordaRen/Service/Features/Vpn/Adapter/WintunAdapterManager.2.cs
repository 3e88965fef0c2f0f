/*
 * Owns the one Wintun adapter the service uses. It is created lazily on first demand and returned
 * to every later caller. It is dropped on invalidation, on a reported failure or at shutdown.
 * Creation and detachment share one lock. Any same-named leftover device is released, with a short
 * pause, before a new one is made. Invalidated and Failed tell subscribers about teardown and
 * about reported failures.
 */
using TordaRen.Lifecycle.Events;
using TordaRen.Wintun;

using WintunAdapter = TordaRen.Wintun.WintunAdapter;

namespace TordaRen.Service.Features.Vpn.Adapter;

internal sealed class WintunAdapterManager(ILogger<WintunAdapterManager> logger) : IWintunAdapterManager, IAfterInit, IBeforeShutdown
{
    /// <summary>
    /// The pause after releasing a leftover adapter, so its removal has time to progress before a
    /// device with the same name is created.
    /// </summary>
    private static readonly TimeSpan guardReleaseDelay = TimeSpan.FromMilliseconds(250);

    private const string AdapterName = "TordaRen";
    private const string VpnTunnelType = "VPN";

    private readonly Lock _lock = new();

    private ILogger<WintunAdapterManager> _logger = logger;
    private TordaRen.Wintun.WintunAdapter? _current;

    public event EventHandler? Invalidated;

    public event EventHandler? Failed;

    public async Task OnAfterInit()
    {
        // At init, any adapter left from an earlier run is released. This path awaits the delay,
        // while EnsureAdapter blocks with Thread.Sleep because it is inside the lock.
        if (WintunAdapter.TryReleaseExisting(AdapterName))
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(this._logger, "Orphaned Wintun adapter from a previous service instance — released, removal is in progress");
            await Task.Delay(guardReleaseDelay);
        }
    }

    public Task OnBeforeShutdown()
    {
        Invalidate();
        return Task.CompletedTask;
    }

    public WintunAdapter EnsureAdapter()
    {
        using (_lock.EnterScope())
        {
            if (_current is not null)
            {
                return _current;
            }

            Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(this._logger, "Wintun adapter absent — creating");
            // A previous adapter with the same name may still be mid removal (invalidated
            // moments ago, or orphaned by a crash), so release any existing device first and
            // give it a moment to retire before creating.
            if (WintunAdapter.TryReleaseExisting(AdapterName))
            {
                Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(this._logger, "Leftover Wintun adapter present — released before create, removal is in progress");
                Thread.Sleep(guardReleaseDelay);
            }

            _current = WintunAdapter.Create(name: AdapterName, tunnelType: VpnTunnelType,
                diagnostics: detail => Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(this._logger, "Wintun adapter create: {Detail}", new object[] { detail }));
            Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(this._logger, "Wintun adapter created (LUID=0x{Luid:X16})",
                [_current.Luid]);
            return _current;
        }
    }

    public void Invalidate()
    {
        WintunAdapter? detached;
        using (_lock.EnterScope())
        {
            // The adapter is detached under the lock but disposed outside it, so EnsureAdapter is
            // not held up meanwhile. When no adapter was held, no event is raised.
            detached = _current;
            _current = null;
        }

        if (detached is not null)
        {
            detached.Dispose();
            Invalidated?.Invoke(this, EventArgs.Empty);
        }
    }

    public void NotifyOnFailed()
    {
        Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(this._logger, "Wintun adapter failure reported");
        Invalidate();
        // Failed always fires. Invalidate runs first and raises Invalidated only if an adapter was
        // held.
        Failed?.Invoke(this, EventArgs.Empty);
    }
}
