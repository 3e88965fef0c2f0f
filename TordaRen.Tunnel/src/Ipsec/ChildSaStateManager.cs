using TordaRen.IpSec.Esp;
using Microsoft.Extensions.Logging;

namespace TordaRen.Tunnel.Ipsec;

internal sealed class ChildSaStateManager
{
    /// <summary>
    /// The state is volatile so hot-path readers always see a fully built state once it has been
    /// swapped in. SPIs and session are always replaced together as one object.
    /// </summary>
    private volatile EspState _current;
    private readonly ReplacedSaPendingDisposer _replacedSaPendingDisposer;

    public ChildSaStateManager(ILogger logger, CancellationToken backgroundCt, EspState espState)
    {
        _current = espState;
        _replacedSaPendingDisposer = new ReplacedSaPendingDisposer(logger, backgroundCt);
    }

    public EspState Current => _current;

    public bool NeedsRekey => _current.Esp.NeedsRekey;

    /// <summary>
    /// Atomically publishes <paramref name="newEsp"/> as the single active
    /// CHILD_SA. Returns the state that was just retired so the caller can
    /// schedule its disposal (see <see cref="ScheduleReplacedSaDisposal"/>).
    /// </summary>
    public EspState PromoteNewSa(EspSession newEsp, byte[] newLocalSpi, byte[] newRemoteSpi)
    {
        // The read and the swap are not one atomic operation. Both callers run this while holding
        // the IKE send lock.
        EspState old = _current;
        _current = new EspState(newEsp, newLocalSpi, newRemoteSpi);
        return old;
    }

    public void ScheduleReplacedSaDisposal(EspState oldState) =>
        _replacedSaPendingDisposer.ScheduleReplacedSaDisposal(oldState);

    /// <inheritdoc cref="ReplacedSaPendingDisposer.RetireOldChildSa"/>
    public void RetireOldChildSa(byte[] serverInboundSpi) =>
        _replacedSaPendingDisposer.RetireOldChildSa(serverInboundSpi, _current.RemoteEspSpi);

    /// <summary>
    /// Returns the old SA's decrypted payload if <paramref name="data"/> is
    /// an in-flight packet encrypted under the just-replaced CHILD_SA
    /// (identified by its ESP SPI header — RFC 7296 §2.8).
    /// </summary>
    public ReadOnlyMemory<byte>? TryDecryptOldSa(byte[] data, int espSpiLength) =>
        _replacedSaPendingDisposer.TryDecryptOldSa(data, espSpiLength);

    public void CancelPruneTimer() => _replacedSaPendingDisposer.CancelPruneTimer();

    public void LogCurrentStats() => _current.Esp.LogStats();

    /// <summary>
    /// Only the current state is disposed here. Retired states are released through the disposer.
    /// </summary>
    public void DisposeCurrent() => _current.Dispose();

    public void DisposeRetainedState() => _replacedSaPendingDisposer.DisposeRetainedState();
}
