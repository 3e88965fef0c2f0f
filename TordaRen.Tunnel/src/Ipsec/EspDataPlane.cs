using TordaRen.IpSec.Esp;
using Microsoft.Extensions.Logging;
using System.Net;
using System.Security.Cryptography;

namespace TordaRen.Tunnel.Ipsec;

/// <summary>
/// Owns the ESP data-plane packet path: encrypt outbound IP packets, drive the
/// per-datagram receive loop body against the current CHILD_SA, and track the
/// consecutive SPI-mismatch counter that flags session desync.
/// </summary>
internal sealed class EspDataPlane(
    ILogger logger,
    ChildSaStateManager childSaStateManager)
{
    /// <summary>
    /// Tolerance window for unknown-SPI (desync) datagrams before the transport
    /// is considered dead. A fresh tunnel must forward IP packets within this
    /// many ESP datagrams or the session is force-rebuilt.
    /// </summary>
    private const int MaxConsecutiveSpiMismatches = 10;
    /// <summary>
    /// The SPI takes the first 4 bytes of every ESP datagram. Callers must pass datagrams at least
    /// that long.
    /// </summary>
    private const int EspSpiLength = 4;

    /// <summary>
    /// ESP datagrams that fail decode (bad MAC / SPI match outside the
    /// <see cref="ReplacedSaPendingDisposer"/> window / oversize) don't reset <see cref="_consecutiveSpiMismatches"/>
    /// — they return before that reset point, so a forged-MAC flood would leave
    /// the counter untouched and never declare dead, pinning the drain loop at
    /// memcmp+attention-logging until the token graces out.
    /// </summary>
    private long _undecodableBurst;
    private const int UndecodableYieldEvery = 256;
    private const int UndecodableLogEvery = 5000;
    private int _consecutiveSpiMismatches;

    public byte[]? Encrypt(ReadOnlySpan<byte> ipPacket) => childSaStateManager.Current.Esp.Encrypt(ipPacket);

    public async ValueTask NoteUndecodableAsync()
    {
        // This counter is reset only by a successful decrypt, under either the current or the old
        // SA.
        var n = ++_undecodableBurst;
        // With these constants, a warning is logged every 5000 undecodable datagrams and the loop
        // yields every 256, so a flood cannot starve other work.
        if (n % UndecodableLogEvery == 0)
            logger.LogWarning("IPsec: {N} consecutive undecodable datagrams on the tunnel port — draining (possible UDP flood/misroute)", n);
        if (n % UndecodableYieldEvery == 0)
            await Task.Yield();
    }

    public async ValueTask<(ReadOnlyMemory<byte>? Decoded, bool DeclareDead)> TryReceiveEspAsync(
        byte[] data,
        long udpReceivedCount,
        IPEndPoint remoteEndPoint)
    {
        var state   = childSaStateManager.Current;
        var encrypt = state.Esp;

        // A constant-time comparison is used on the SPI. The state is read once into a local, so
        // the comparison and the decryption use the same SA even if a rekey swaps it mid-packet.
        if (!CryptographicOperations.FixedTimeEquals(data.AsSpan(0, EspSpiLength), state.LocalEspSpi))
        {
            // Peer is still sending an in-flight packet encrypted under the
            // just-replaced CHILD_SA (RFC 7296 §2.8). Decrypt under the old bundle.
            var oldSaPayload = childSaStateManager.TryDecryptOldSa(data, EspSpiLength);
            if (oldSaPayload is not null)
            {
                // A packet sent under the old SA within the disposer's window counts as good
                // traffic for flood tracking. It does not reset the SPI-mismatch counter.
                _undecodableBurst = 0;
                return (oldSaPayload, false);
            }
            logger.LogWarning(
                "IPsec: ESP SPI mismatch — got {Got} expected {Exp} — discarded",
                Convert.ToHexString(data[..EspSpiLength]),
                Convert.ToHexString(state.LocalEspSpi));

            var declareDead = false;
            // The equality check means the transport is declared dead exactly once, on the 10th
            // consecutive mismatch. Later mismatches do not report it again until a good packet
            // resets the counter.
            if (++_consecutiveSpiMismatches == MaxConsecutiveSpiMismatches)
            {
                logger.LogWarning(
                    "IPsec: {N} consecutive unknown-SPI ESP packets — session desync, transport dead",
                    MaxConsecutiveSpiMismatches);
                declareDead = true;
            }

            return (null, declareDead);
        }

        if (logger.IsEnabled(LogLevel.Debug))
        {
            logger.LogDebug(
                "IPsec: UDP #{N} from {EP}: SPI={SPI} len={L}B",
                udpReceivedCount, remoteEndPoint,
                Convert.ToHexString(data[..EspSpiLength]), data.Length);
        }

        byte[]? decrypted = encrypt.Decrypt(data);
        if (decrypted == null)
        {
            await NoteUndecodableAsync();   // forged-MAC spin tightener
            return (null, false);
        }

        // Only a packet decrypted under the current SA clears the mismatch count.
        _consecutiveSpiMismatches = 0;
        _undecodableBurst = 0;
        return (decrypted, false);
    }
}
