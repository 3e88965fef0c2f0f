using TordaRen.Lifecycle.Events;
using TordaRen.Wintun;
using Microsoft.Extensions.Logging;
using System.Threading;

namespace TordaRen.Service.Features.Vpn.Adapter;

/// <summary>
/// Ownership of the single service-wide Wintun adapter. The adapter outlives any individual
/// connection, so it is created on first use and only torn down when invalidated or on shutdown.
/// </summary>
internal sealed class WintunAdapterManager : IWintunAdapterManager, IAfterInit, IBeforeShutdown {
    // Removal of a released adapter continues after the call returns; wait this long before
    // creating a new one.
    private static readonly TimeSpan guardReleaseDelay = TimeSpan.FromMilliseconds(250);

    private readonly ILogger<WintunAdapterManager> logger;
    private readonly Lock _lock = new();
    private WintunAdapter? _current;

    public WintunAdapterManager(ILogger<WintunAdapterManager> logger) => this.logger = logger;

    public event EventHandler? Invalidated;
    public event EventHandler? Failed;

    public async Task OnAfterInit() {
        // A previous service instance may have been terminated without its shutdown cleanup,
        // leaving its adapter behind. Release it so this instance can create its own.
        if (WintunAdapter.TryReleaseExisting("TordaRen")) {
            logger.LogWarning("Orphaned Wintun adapter from a previous service instance — released, removal is in progress");
            // Awaited here so startup does not continue until the released adapter's removal has
            // had time to finish.
            await Task.Delay(guardReleaseDelay);
        }
    }

    public Task OnBeforeShutdown() {
        Invalidate();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns the current adapter, creating it if there is none.
    /// </summary>
    public WintunAdapter EnsureAdapter() {
        // Every path that reads or creates the cached adapter goes through this lock, so only one
        // adapter is ever created at a time.
        using (_lock.EnterScope()) {
            if (_current is not null) {
                return _current;
            }

            logger.LogInformation("Wintun adapter absent — creating");
            // A leftover adapter can still be present here; release it and let its removal
            // settle before creating a new one.
            if (WintunAdapter.TryReleaseExisting("TordaRen")) {
                logger.LogWarning("Leftover Wintun adapter present — released before create, removal is in progress");
                // Blocks while holding the lock, so concurrent callers wait until the old
                // adapter's removal has had time to settle instead of racing to create a second
                // one.
                Thread.Sleep(guardReleaseDelay);
            }
            _current = WintunAdapter.Create("TordaRen", "VPN", LogCreateDetail);
            logger.LogInformation("Wintun adapter created (LUID=0x{Luid:X16})", _current.Luid);
            return _current;
        }
    }

    private void LogCreateDetail(string detail)
        => logger.LogWarning("Wintun adapter create: {Detail}", detail);

    public void Invalidate() {
        WintunAdapter? old;
        using (_lock.EnterScope()) {
            // Swap the adapter out under the lock but dispose it outside, so a slow dispose or
            // event handler never blocks EnsureAdapter callers.
            old = _current;
            _current = null;
        }

        old?.Dispose();
        // Invalidated fires only when an adapter was actually dropped; repeated calls, such as
        // shutdown after a failure, stay silent.
        if (old is not null) {
            Invalidated?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Drops the cached adapter so the next <see cref="EnsureAdapter"/> creates a fresh one,
    /// and notifies <see cref="Invalidated"/>/<see cref="Failed"/> subscribers.
    /// </summary>
    public void NotifyOnFailed() {
        logger.LogWarning("Wintun adapter failure reported");
        Invalidate();
        // Failed fires even when there was no adapter to drop, and always after Invalidated, so
        // subscribers see the cache already cleared.
        Failed?.Invoke(this, EventArgs.Empty);
    }
}
