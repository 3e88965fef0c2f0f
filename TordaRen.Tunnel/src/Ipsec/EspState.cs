using TordaRen.IpSec.Esp;

namespace TordaRen.Tunnel.Ipsec;

/// <summary>
/// Bundles an <see cref="EspSession"/> with its inbound/outbound ESP SPIs so
/// the three always change together when a rekey promotes a new SA, and the
/// threading hot path never reads a half-updated pair. Owning a complete
/// immutable unit of current-CHILD_SA state, produced once by the rekey path
/// and consumed in a single reference read by the receive/send hot path.
/// </summary>
internal sealed class EspState(EspSession espSession, byte[] localSpi, byte[] remoteSpi) : IDisposable
{
    /// <summary>
    /// All three fields are readonly and assigned once. A rekey builds a new EspState rather than
    /// mutating this one.
    /// </summary>
    public readonly EspSession Esp = espSession;
    public readonly byte[] LocalEspSpi = localSpi;
    public readonly byte[] RemoteEspSpi = remoteSpi;

    /// <summary>
    /// Disposing releases only the ESP session. The SPI arrays stay readable by anyone still
    /// holding this reference.
    /// </summary>
    public void Dispose() => Esp.Dispose();
}
