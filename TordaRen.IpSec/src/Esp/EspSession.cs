using System.Security.Cryptography;
using System.Threading;
using TordaRen.IpSec.Ike.Auth.Keys;
using Microsoft.Extensions.Logging;

namespace TordaRen.IpSec.Esp;

/// <summary>
/// Stateful ESP session for one CHILD_SA. Handles:
///   - Outbound sequence numbering and inbound anti-replay
///   - Inner plaintext trailer (pad + Pad Length + Next Header)
/// The cipher itself (AES-GCM-16 or AES-CBC) is provided by the concrete subclass.
///
/// Thread safety: the send sequence counter uses Interlocked so concurrent <see cref="Encrypt(ReadOnlySpan{byte})"/> calls are safe.
/// </summary>
public abstract class EspSession : IDisposable
{
    /// <summary>
    /// Plaintext plus the 2-byte trailer is padded to a multiple of this. It must be positive,
    /// because Encrypt takes it modulo.
    /// </summary>
    private readonly int _blockSize;
    /// <summary>
    /// Frames shorter than this are dropped before any field is read. It must be at least
    /// EspHeaderSize, or the sequence-number read runs past the frame.
    /// </summary>
    private readonly int _minDecryptLen;
    private readonly ILogger _logger;

    private const byte NextHeaderIpv4 = 4;   // IP protocol 4: IPv4 (tunnel mode)
    private const int TrailerMinLen = 2;     // padLen byte + nextHeader byte

    // Subclasses (EspAesGcmSession, EspAesCbcSession, …) may need this constant to build per-packet
    // nonces or AAD. Kept protected so only implementations — not external consumers — can depend on
    // the exact frame layout.
    protected const int SpiLen = 4;          // SPI field length in bytes
    protected const int SeqNumLen = 4;       // sequence number field length in bytes
    protected const int EspHeaderSize = SpiLen + SeqNumLen; // = 8 bytes
    protected const int SeqOffset = SpiLen;
    protected const int IcvLen = 16;         // ICV/tag length for AES-GCM-16 and HMAC-SHA2-256-128

    // SEC-V08: guard against ESP sequence number exhaustion.
    // NeedsRekey reports true once fewer than SeqNumRekeyWarning sequence numbers remain;
    // Encrypt refuses to send once fewer than SeqNumRekeyThreshold remain (headroom for packets already in flight).
    private const uint SeqNumRekeyThreshold = 100u;
    private const uint SeqNumRekeyWarning = 500_000u;

    protected readonly byte[] RemoteEspSpi;
    /// <summary>
    /// Starts at 0, so the first frame carries sequence number 1. It is only touched through
    /// Interlocked or Volatile.
    /// </summary>
    private uint _sendCounter;
    private readonly ReplayWindow _replay = new();
    /// <summary>
    /// Protected so that subclasses can count their own decrypt failures. LogStats reports it.
    /// </summary>
    protected long InDecryptFail;
    private long _outPackets, _inPackets, _inReplayDrop;

    protected abstract string SessionName { get; }

    protected abstract byte[] Encrypt(ReadOnlySpan<byte> plainText, uint seqNum);
    protected abstract byte[] Decrypt(ReadOnlySpan<byte> frame, uint seqNum);
    public abstract void Dispose();

    protected EspSession(byte[] remoteEspSpi, int blockSize, int minDecryptLen, ILogger logger)
    {
        _blockSize = blockSize;
        _minDecryptLen = minDecryptLen;
        _logger = logger;
        RemoteEspSpi = remoteEspSpi;
    }

    /// <summary>
    /// With uint.MaxValue = 4,294,967,295, this turns true at counter 4,294,467,295. Encrypt
    /// refuses from 4,294,967,195, leaving a 499,900-packet margin to finish a rekey.
    /// </summary>
    public bool NeedsRekey => Volatile.Read(ref _sendCounter) >= uint.MaxValue - SeqNumRekeyWarning;

    public static EspSession Create(ChildSaKeys keys, ILogger log) => keys switch
    {
        GcmChildSaKeys gcmKeys => new EspAesGcmSession(gcmKeys, log),
        CbcChildSaKeys cbcKeys => new EspAesCbcSession(cbcKeys, log),
        _ => throw new ArgumentException("Unsupported ChildSaKeys type: " + keys.GetType().Name)
    };

    /// <summary>
    /// Encrypt an IP packet (or other payload) into an ESP frame.
    /// Applies default block padding with pad bytes 1, 2, 3, …
    /// </summary>
    public byte[] Encrypt(ReadOnlySpan<byte> ipPacket)
    {
        // Padding brings the total plaintext length (packet + trailer) to a multiple of blockSize.
        var padLen = (_blockSize - (ipPacket.Length + TrailerMinLen) % _blockSize) % _blockSize;

        // Example: block size 16 and a 100-byte packet give (16 - 102 % 16) % 16 = 10 pad bytes,
        // for a 112-byte plaintext. The trailer is written from the end, at [^2] and [^1].
        using var rentScope = RentedArray<byte>.Create(ipPacket.Length + padLen + TrailerMinLen, out var plainText);

        ipPacket.CopyTo(plainText);
        for (var i = 0; i < padLen; i++)
            plainText[ipPacket.Length + i] = (byte)(i + 1);

        // Pad Length field is at penultimate byte.
        plainText[^2] = (byte)padLen;
        // Next Header is always 4 (IPv4 in tunnel mode), whatever the payload holds.
        plainText[^1] = NextHeaderIpv4;

        // The number is claimed atomically only once it passes the exhaustion check, so concurrent callers never share one.
        uint current, seqNum;
        do
        {
            current = Volatile.Read(ref _sendCounter);
            seqNum = current + 1;

            if (seqNum >= uint.MaxValue - SeqNumRekeyThreshold)
                throw new InvalidOperationException(
                    "ESP sequence number exhausted — CHILD_SA must be rekeyed before sending more packets");
        } while (Interlocked.CompareExchange(ref _sendCounter, seqNum, current) != current);

        // Counted only for frames that passed the exhaustion check.
        Interlocked.Increment(ref _outPackets);
        return Encrypt(plainText, seqNum);
    }

    /// <summary>Decrypt one ESP frame and return the inner IP packet, or null on failure.</summary>
    public byte[]? Decrypt(ReadOnlySpan<byte> frame)
    {
        // Must come before the sequence-number read, which needs bytes 4..7.
        if (frame.Length < _minDecryptLen)
        {
            _logger.LogWarning("ESP IN: frame too short ({L}B, need ≥{M}B) — discarded",
                frame.Length, _minDecryptLen);
            return null;
        }

        // Bytes 4..7, right after the SPI, in network byte order.
        var seqNum = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(frame.Slice(SeqOffset));

        // A cheap pre-check that avoids decrypting obvious replays. It does not change the window.
        if (!_replay.IsAcceptable(seqNum))
        {
            Interlocked.Increment(ref _inReplayDrop);
            _logger.LogWarning("ESP IN: replay SeqNum={Seq} dropped", seqNum);
            return null;
        }

        // A null here (decrypt or integrity failure) leaves the replay window untouched.
        var result = Decrypt(frame, seqNum);
        if (result is null) return null;

        // The window only advances once the frame has passed integrity verification (RFC 4303 §3.4.3).
        if (!_replay.TryMarkSeen(seqNum))
        {
            // Reached when another call marked the same number between the pre-check and here, or
            // when the window has moved past it.
            Interlocked.Increment(ref _inReplayDrop);
            _logger.LogWarning("ESP IN: replay SeqNum={Seq} dropped", seqNum);
            return null;
        }

        Interlocked.Increment(ref _inPackets);
        return result;
    }

    /// <summary>Strip the ESP inner-payload trailer (pad + Pad Length + Next Header). Returns null on malformed input.</summary>
    protected byte[]? StripTrailer(ReadOnlySpan<byte> plainText)
    {
        // Fewer than 2 bytes cannot hold Pad Length and Next Header.
        if (plainText.Length < TrailerMinLen)
        {
            _logger.LogWarning("ESP IN: decrypted too short ({L}B) for trailer", plainText.Length);
            return null;
        }

        // Example: a 112-byte plaintext with padLen 10 yields a 100-byte packet.
        var padLen = plainText[^2];
        var result = plainText.Length - padLen - TrailerMinLen;

        // A zero-length result is rejected too, so an empty inner packet counts as malformed.
        if (result <= 0)
        {
            _logger.LogWarning("ESP IN: invalid trailer padLen={P} plainLen={L}", padLen, plainText.Length);
            return null;
        }

        return plainText.Slice(0, result).ToArray();
    }

    /// <summary>
    /// Counters are read without synchronisation, so the figures may lag concurrent traffic.
    /// </summary>
    public void LogStats()
    {
        _logger.LogInformation(
            "ESP stats ({Mode}): out={O} in={I} decryptFail={DF} replayDrop={RD}",
            SessionName, _outPackets, _inPackets, InDecryptFail, _inReplayDrop);

        // Traffic that goes out but never comes back points at the return path, not at the local
        // side.
        if (_outPackets > 0 && _inPackets == 0)
            _logger.LogWarning(
                "ESP: {O} outbound packets sent but ZERO inbound received — check remote SPI, server routing, and UDP 4500 return path",
                _outPackets);
    }
}

/// <summary>
/// 64-packet sliding-window anti-replay per RFC 4303 §3.4.3.
/// State is per-SA (per EspSession instance) — not shared. Protected by a lock; contention is negligible
/// because this fires once per received ESP packet.
/// </summary>
internal sealed class ReplayWindow
{
    private const int WindowSize = 64;
    private readonly Lock _lock = new();
    private ulong _highest;
    private ulong _bitmap; // bit i = (highest - i) has been seen, for i in [0, 64)

    public bool IsAcceptable(uint seqNum)
    {
        using var _ = _lock.EnterScope();

        // Widened so that the offset and shift arithmetic runs in 64 bits.
        var n = (ulong)seqNum;

        // Any number above the highest seen is new, however far ahead.
        if (n > _highest)
            return true;

        var offset = _highest - n;
        if (offset >= WindowSize)
            return false;

        // Bit 0 stands for _highest itself.
        return (_bitmap & (1UL << (int)offset)) == 0;
    }

    public bool TryMarkSeen(uint seqNum)
    {
        using var _ = _lock.EnterScope();

        var n = (ulong)seqNum;

        if (n > _highest)
        {
            var shift = (int)(n - _highest);
            // Example: highest 10 with 10 and 8 seen (0b101). When 13 arrives, the shift is 3 and
            // the bitmap becomes 0b101001, recording 13, 10 and 8. A jump of 64 or more clears the
            // history.
            _bitmap = shift >= WindowSize ? 1UL : (_bitmap << shift) | 1UL;
            _highest = n;
            return true;
        }

        var offset = _highest - n;
        // Numbers older than the window are rejected even if never seen.
        if (offset >= WindowSize)
            return false;

        var bit = 1UL << (int)offset;
        if ((_bitmap & bit) != 0)
            return false;

        _bitmap |= bit;
        return true;
    }
}
