/*
 * Holds the ESP suite agreed for a child SA and converts between it and SA payload bytes.
 * BuildProposal emits four ESP proposals sharing one local SPI in preference order,
 * BuildRekeyProposal re-offers a single proposal matching an already negotiated suite under a new
 * SPI, and TryParse walks the server's SA body to the first acceptable ESP proposal. TryParse
 * delegates transform decoding to TryParseEspProposal, which starts from defaults (128-bit key,
 * ESN No, no integrity, no DH) before reading transforms. A proposal is accepted only with an
 * Encryption transform, a DH group that is absent or MODP-2048, and an ESN value of No or Yes.
 */
using TordaRen.IpSec.Algos.Dh;
using TordaRen.IpSec.Algos.Encryption;
using TordaRen.IpSec.Algos.Integrity;
using TordaRen.IpSec.Algos.Prf;
using TordaRen.IpSec.Constants;
using TordaRen.IpSec.Ike.Payloads;
using TordaRen.IpSec.Ike.Message;

namespace TordaRen.IpSec.Ike.Init;

/// <summary>
/// Negotiated ESP algorithm suite. Also builds the ESP proposals we offer to the server
/// (<see cref="BuildProposal"/>) and parses the server's choice (<see cref="TryParse"/>).
/// </summary>
public class NegotiatedEspAlgorithms
{
    /// <summary>
    /// SPI copied from the accepted proposal; TryParse only accepts 4-byte SPIs, and a default
    /// instance holds an empty array.
    /// </summary>
    public byte[] Spi { get; init; } = Array.Empty<byte>();
    public EncryptionAlgorithm EncryptionAlgorithm { get; init; }
    /// <summary>Encryption key length in bits (KeyLength attribute, 128 if not present).</summary>
    public ushort EncKeyBits { get; init; }
    /// <summary>AES key size in bytes (16 / 24 / 32).</summary>
    public int EncKeyBytes => EncKeyBits / 8;
    /// <summary>
    /// Integrity algorithm, or null if the proposal carried no Integrity transform.
    /// </summary>
    public IntegrityAlgorithm? IntegrityAlgorithm { get; init; }
    public EsnType Esn { get; init; }
    /// <summary>
    /// Null when the server chose no DH transform; after TryParse any non-null value is MODP-2048.
    /// </summary>
    public DhGroup? DhGroup { get; init; }

    /// <summary>
    /// Build an SA payload offering the same ESP algorithms with a fresh SPI.
    /// Used by Rekey (RFC 7296 §1.3.3, §2.8).
    /// </summary>
    public IkePayload BuildRekeyProposal(byte[] newLocalSpi)
    {
        // The encryption transform goes first. The proposal ends with ESN, which uses last: true.
        // The other transforms use last: false, so the builder's flag does not map directly to the
        // last-transform marker.
        var transforms = new List<byte[]>
        {
            IkePayloadBuilder.BuildSaTransform(TransformType.Encryption, (ushort)EncryptionAlgorithm, EncKeyBits, last: false)
        };
        // A transform is omitted only when IntegrityAlgorithm is null; an Integrity transform that
        // came back with ID 0 is still re-offered as ID 0.
        if (IntegrityAlgorithm is { } ia)
            transforms.Add(IkePayloadBuilder.BuildSaTransform(TransformType.Integrity, (ushort)ia, 0, last: false));
        // A DH transform is re-offered only when the original suite carried one.
        if (DhGroup is { } dg)
            transforms.Add(IkePayloadBuilder.BuildSaTransform(TransformType.DiffieHellman, (ushort)dg, 0, last: false));
        transforms.Add(IkePayloadBuilder.BuildSaTransform(TransformType.Esn, (ushort)Esn, 0, last: true));
        // Proposal number 1 with isLast true, since the rekey SA payload holds this single
        // proposal.
        return PayloadExt.ToPayload(PayloadType.Sa, IkePayloadBuilder.BuildSaProposal(1, ProtocolId.Esp, newLocalSpi, transforms.ToArray(), isLast: true));
    }

    /// <summary>
    /// The four proposals are numbered 1 to 4 and share localSpi; only the fourth sets isLast,
    /// which marks the end of the proposal list.
    /// </summary>
    public static IkePayload BuildProposal(byte[] localSpi)
    {
        // Offer AES-GCM-256 → AES-GCM-128 → AES-CBC-256+HMAC-SHA2-256 → AES-CBC-128+HMAC-SHA2-256.
        // AEAD modes carry ICV inside the ciphertext — Integrity is offered as NONE.
        var proposalGcm256 = IkePayloadBuilder.BuildSaProposal(
            proposalNum: 1,
            protocol: ProtocolId.Esp,
            spi: localSpi,
            transforms:
            [
                IkePayloadBuilder.BuildSaTransform(TransformType.Encryption,  (ushort)TordaRen.IpSec.Algos.Encryption.EncryptionAlgorithm.AesGcm16, keyLen: 256, last: false),
                IkePayloadBuilder.BuildSaTransform(TransformType.Integrity,   0, 0, last: false),
                IkePayloadBuilder.BuildSaTransform(TransformType.Esn,         (ushort)EsnType.No,                             0, last: true)
            ],
            isLast: false);

        var proposalGcm128 = IkePayloadBuilder.BuildSaProposal(
            proposalNum: 2,
            protocol: ProtocolId.Esp,
            spi: localSpi,
            transforms:
            [
                IkePayloadBuilder.BuildSaTransform(TransformType.Encryption,  (ushort)TordaRen.IpSec.Algos.Encryption.EncryptionAlgorithm.AesGcm16, keyLen: 128, last: false),
                IkePayloadBuilder.BuildSaTransform(TransformType.Integrity,   0, 0, last: false),
                IkePayloadBuilder.BuildSaTransform(TransformType.Esn,         (ushort)EsnType.No,                             0, last: true)
            ],
            isLast: false);

        var proposalCbc256 = IkePayloadBuilder.BuildSaProposal(
            proposalNum: 3,
            protocol: ProtocolId.Esp,
            spi: localSpi,
            transforms:
            [
                IkePayloadBuilder.BuildSaTransform(TransformType.Encryption,  (ushort)TordaRen.IpSec.Algos.Encryption.EncryptionAlgorithm.AesCbc, keyLen: 256, last: false),
                IkePayloadBuilder.BuildSaTransform(TransformType.Integrity,   (ushort)TordaRen.IpSec.Algos.Integrity.IntegrityAlgorithm.HmacSha2_256_128, 0, last: false),
                IkePayloadBuilder.BuildSaTransform(TransformType.Esn,         (ushort)EsnType.No,                                   0, last: true)
            ],
            isLast: false);

        var proposalCbc128 = IkePayloadBuilder.BuildSaProposal(
            proposalNum: 4,
            protocol: ProtocolId.Esp,
            spi: localSpi,
            transforms:
            [
                IkePayloadBuilder.BuildSaTransform(TransformType.Encryption,  (ushort)TordaRen.IpSec.Algos.Encryption.EncryptionAlgorithm.AesCbc, keyLen: 128, last: false),
                IkePayloadBuilder.BuildSaTransform(TransformType.Integrity,   (ushort)TordaRen.IpSec.Algos.Integrity.IntegrityAlgorithm.HmacSha2_256_128, 0, last: false),
                IkePayloadBuilder.BuildSaTransform(TransformType.Esn,         (ushort)EsnType.No,                                   0, last: true)
            ],
            isLast: true);

        // The proposals are concatenated in order with a running offset; if each were 40 bytes,
        // they would land at offsets 0, 40, 80 and 120 in a 160-byte body.
        var combined = new byte[
            proposalGcm256.Length + proposalGcm128.Length + proposalCbc256.Length + proposalCbc128.Length];
        int offset = 0;
        proposalGcm256.CopyTo(combined, offset); offset += proposalGcm256.Length;
        proposalGcm128.CopyTo(combined, offset); offset += proposalGcm128.Length;
        proposalCbc256.CopyTo(combined, offset); offset += proposalCbc256.Length;
        proposalCbc128.CopyTo(combined, offset);
        return PayloadExt.ToPayload(PayloadType.Sa, combined);
    }

    public static bool TryParse(
        ReadOnlySpan<byte> saBody,
        [System.Diagnostics.CodeAnalysis.MaybeNullWhen(false)] out NegotiatedEspAlgorithms result)
    {
        result = null;
        int pos = 0;

        // Each proposal header is 8 bytes: byte 0 is the more-proposals flag, bytes 2 and 3 the
        // big-endian length, byte 5 the protocol and byte 6 the SPI size; fewer than 8 remaining
        // bytes ends the walk.
        while (pos + 8 <= saBody.Length)
        {
            bool more = saBody[pos] != 0;
            ushort propLen = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(saBody.Slice(pos + 2));
            byte protocol = saBody[pos + 5];
            byte spiSize = saBody[pos + 6];

            // Only ESP (proto 3) with a 4-byte SPI (we always offer 4-byte SPI).
            if (protocol == (byte)ProtocolId.Esp
                && spiSize == 4
                && pos + propLen <= saBody.Length
                && TryParseEspProposal(saBody.Slice(pos, propLen), out result))
            {
                // The first acceptable proposal wins and later ones are not examined.
                return true;
            }

            // A proposal with another protocol, a bad length or failed parsing is skipped by its
            // length; a zero length stops the walk so pos cannot stall.
            if (!more || propLen == 0) break;
            // If propLen runs past the body, pos moves beyond the end and the loop condition ends
            // the walk.
            pos += propLen;
        }

        return false;
    }

    private static bool TryParseEspProposal(
        ReadOnlySpan<byte> proposal,
        [System.Diagnostics.CodeAnalysis.MaybeNullWhen(false)] out NegotiatedEspAlgorithms result)
    {
        result = null;
        byte spiSize = proposal[6];
        // The SPI sits right after the 8-byte proposal header, and transforms follow it.
        var spi = proposal.Slice(8, spiSize).ToArray();

        EncryptionAlgorithm enc = default;
        // Kept at 128 when the Encryption transform carries no KeyLength attribute.
        ushort keyBits = 128;
        IntegrityAlgorithm? integ = null;
        EsnType esn = EsnType.No;
        DhGroup? dh = null;
        bool hasEncr = false;

        int transPos = 8 + spiSize;
        int propEnd  = proposal.Length;
        // Transform header layout: byte 0 more-transforms flag, bytes 2 and 3 length, byte 4 type,
        // bytes 6 and 7 transform ID; types not matched below are ignored.
        while (transPos + 8 <= propEnd)
        {
            bool transMore = proposal[transPos] != 0;
            ushort transLen = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(proposal.Slice(transPos + 2));
            TransformType tt = (TransformType)proposal[transPos + 4];
            ushort tid = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(proposal.Slice(transPos + 6));

            switch (tt)
            {
                case TransformType.Encryption:
                    enc = (EncryptionAlgorithm)tid;
                    hasEncr = true;
                    // 8-byte header + 4-byte attr field = 12, attr type at offset 8, value at offset 10.
                    if (transLen >= 12
                        && System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(proposal.Slice(transPos + 8)) == (0x8000 | 14)) // AttrType.KeyLength
                    {
                        // The high bit in the attribute type marks the fixed-length form, so the
                        // value is the two bytes itself; attribute bytes 80 0E 01 00 give 256
                        // bits.
                        keyBits = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(proposal.Slice(transPos + 10));
                    }
                    break;
                case TransformType.Integrity:
                    integ = (IntegrityAlgorithm)tid;
                    break;
                case TransformType.DiffieHellman:
                    dh = (DhGroup)tid;
                    break;
                case TransformType.Esn:
                    esn = (EsnType)tid;
                    break;
            }

            // Stops on the last-transform flag or a zero length, as in the proposal loop.
            if (!transMore || transLen == 0) break;
            transPos += transLen;
        }

        // A proposal without encryption is rejected, so TryParse moves on to the next one.
        if (!hasEncr) return false;
        // Any DH group other than MODP-2048 rejects the proposal, while an absent DH is accepted.
        if (dh is { } d && d != TordaRen.IpSec.Algos.Dh.DhGroup.Modp2048) return false;
        // ESN values other than No and Yes reject the proposal.
        if (esn != EsnType.No && esn != EsnType.Yes) return false;

        // result is set only here, so it stays null on every false return.
        result = new NegotiatedEspAlgorithms
        {
            Spi = spi,
            EncryptionAlgorithm = enc,
            EncKeyBits = keyBits,
            IntegrityAlgorithm = integ,
            Esn = esn,
            DhGroup = dh
        };
        return true;
    }
}
