/*
 * Holds the IKE SA suite chosen by the server and builds the single proposal offered in
 * IKE_SA_INIT. BuildProposal offers exactly one combination: AES-CBC with a 128-bit key,
 * HMAC-SHA2-256 as PRF, HMAC-SHA2-256-128 integrity and MODP-2048. TryParse scans the server's SA
 * body for the first proposal with protocol IKE and a zero-length SPI, reading its transforms from
 * the same buffer at absolute offsets. It succeeds only if encryption, PRF, integrity and DH
 * transforms were all present, with the key length defaulting to 128 bits. The parsed values are
 * stored as received, without a comparison against the offer.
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
/// Negotiated IKE SA algorithm suite — populated after TryParse of a server SA_INIT response.
/// The IKE SA proposal carries no SPI.
/// </summary>
public class NegotiatedIkeSaAlgorithms
{
    public EncryptionAlgorithm EncAlg { get; init; }
    /// <summary>Key length in bits from KeyLength attribute, or 128 if not present.</summary>
    public ushort EncKeyBits { get; init; }
    public PrfAlgorithm        Prf { get; init; }
    public IntegrityAlgorithm  Integrity { get; init; }
    public DhGroup             DhGroup { get; init; }

    /// <summary>
    /// Renders the suite on one line, e.g. "Enc=AesCbc/128bit PRF=HmacSha2_256 ...".
    /// </summary>
    public override string ToString() =>
        $"Enc={EncAlg}/{EncKeyBits}bit PRF={Prf} Integ={Integrity} DH={DhGroup}";

    public static IkePayload BuildProposal()
    {
        // The SPI is empty because this IKE SA proposal carries none, and isLast is true because
        // it is the only proposal.
        var saProposal = IkePayloadBuilder.BuildSaProposal(
            proposalNum: 1,
            protocol: ProtocolId.Ike,
            spi: [],
            transforms:
            [
                IkePayloadBuilder.BuildSaTransform(TransformType.Encryption,  (ushort)TordaRen.IpSec.Algos.Encryption.EncryptionAlgorithm.AesCbc,    keyLen: 128, last: false),
                IkePayloadBuilder.BuildSaTransform(TransformType.Prf,         (ushort)TordaRen.IpSec.Algos.Prf.PrfAlgorithm.HmacSha2_256,     0, last: false),
                IkePayloadBuilder.BuildSaTransform(TransformType.Integrity,   (ushort)TordaRen.IpSec.Algos.Integrity.IntegrityAlgorithm.HmacSha2_256_128, 0, last: false),
                IkePayloadBuilder.BuildSaTransform(TransformType.DiffieHellman, (ushort)TordaRen.IpSec.Algos.Dh.DhGroup.Modp2048,     0, last: true)
            ],
            isLast: true);

        return PayloadExt.ToPayload(PayloadType.Sa, saProposal);
    }

    /// <summary>
    /// Walks the SA payload body and extracts the IKE SA (proto=1) transforms
    /// sent by the server. Returns false if no complete IKE SA proposal was present.
    /// </summary>
    public static bool TryParse(
        ReadOnlySpan<byte> saBody,
        [System.Diagnostics.CodeAnalysis.MaybeNullWhen(false)] out NegotiatedIkeSaAlgorithms result)
    {
        result = null;
        int pos = 0;

        while (pos + 8 <= saBody.Length)
        {
            byte nextProp  = saBody[pos];
            ushort propLen = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(saBody.Slice(pos + 2));
            byte proto     = saBody[pos + 5];
            byte spiSize   = saBody[pos + 6];

            // Proposals for another protocol or carrying an SPI are skipped by their length.
            if (proto == (byte)ProtocolId.Ike && spiSize == 0)
            {
                // IKE SA proposal with no SPI — parse transforms
                EncryptionAlgorithm? enc      = null;
                // Kept at 128 unless the Encryption transform carries a KeyLength attribute.
                ushort               keyBits  = 128;
                PrfAlgorithm?        prf      = null;
                IntegrityAlgorithm?  integ    = null;
                DhGroup?             dh       = null;

                int tPos = pos + 8;
                // Transforms are read from saBody directly, bounded by this proposal's declared
                // length.
                int tEnd = pos + propLen;
                while (tPos + 8 <= tEnd)
                {
                    byte tMore  = saBody[tPos];
                    ushort tLen = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(saBody.Slice(tPos + 2));
                    var tType   = (TransformType)saBody[tPos + 4];
                    ushort tId  = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(saBody.Slice(tPos + 6));

                    switch (tType)
                    {
                        case TransformType.Encryption:
                            enc = (EncryptionAlgorithm)tId;
                            // Attribute type 0x8000 | 14 is the fixed-length KeyLength form;
                            // attribute bytes 80 0E 00 80 give 128 bits.
                            if (tLen >= 12 && System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(saBody.Slice(tPos + 8)) == (0x8000 | 14))
                                keyBits = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(saBody.Slice(tPos + 10));
                            break;
                        case TransformType.Prf:
                            prf = (PrfAlgorithm)tId;
                            break;
                        case TransformType.Integrity:
                            integ = (IntegrityAlgorithm)tId;
                            break;
                        case TransformType.DiffieHellman:
                            dh = (DhGroup)tId;
                            break;
                    }

                    // Stops on the last-transform flag or a zero length, so the inner walk cannot
                    // stall.
                    if (tMore == 0 || tLen == 0) break;
                    tPos += tLen;
                }

                // Returns here without trying later proposals, so the first matching IKE proposal
                // must carry all four transform types.
                if (enc == null || prf == null || integ == null || dh == null)
                    return false;

                // Values are taken as the server sent them; no check against the offered
                // algorithms happens here.
                result = new NegotiatedIkeSaAlgorithms
                {
                    EncAlg    = enc.Value,
                    EncKeyBits = keyBits,
                    Prf       = prf.Value,
                    Integrity = integ.Value,
                    DhGroup   = dh.Value
                };
                return true;
            }

            // A zero-length proposal ends the walk rather than looping on the same offset.
            if (nextProp == 0 || propLen == 0) break;
            pos += propLen;
        }

        return false;
    }
}
