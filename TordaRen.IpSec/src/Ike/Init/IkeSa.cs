/*
 * Turns a raw IKE_SA_INIT response into a working IKE SA for the initiator side.
 * CreateFromRawResponse takes the DH shared secret from the IkeSaInit that sent the request,
 * derives SK_d through SK_pr, and the constructor keys AES-CBC and HMAC-SHA-256-128 instances from
 * those keys. The instance is then passed to DecryptSk, and BuildEncryptedMessage wraps outgoing
 * payloads in an SK payload. ParseChildSa and ParseChildSaRekeyRequest decrypt CREATE_CHILD_SA
 * messages and derive ESP keys from SK_d through DeriveChildSaKeys. Dispose releases the ciphers
 * and the owned IkeSaInit.
 */
using System.Buffers;
using System.Security.Cryptography;
using TordaRen.IpSec.Algos.Dh;
using TordaRen.IpSec.Algos.Encryption;
using TordaRen.IpSec.Algos.Integrity;
using TordaRen.IpSec.Algos.Prf;
using TordaRen.IpSec.Constants;
using TordaRen.IpSec.Ike.Auth;
using TordaRen.IpSec.Ike.Auth.Keys;
using TordaRen.IpSec.Ike.Message;
using TordaRen.IpSec.Ike.Payloads;

namespace TordaRen.IpSec.Ike.Init;

public sealed partial class IkeSa : IDisposable
{
    /// <summary>
    /// Offset of the 2-byte Payload Length field inside the 4-byte generic payload header (Next
    /// Payload, Critical/reserved, Length).
    /// </summary>
    private const int SkPayloadLengthOffset = 2;

    /// <summary>
    /// The local side is the initiator, so outbound data is encrypted with SK_ei and responder data
    /// is decrypted with SK_er.
    /// </summary>
    private readonly AesCbc _encryptor;
    private readonly AesCbc _decryptor;
    /// <summary>
    /// SK_ai produces the ICV on messages this side sends, and SK_ar is keyed for the responder's
    /// messages.
    /// </summary>
    private readonly HmacSha256_128 _initiatorIntegrityHmac;
    private readonly HmacSha256_128 _responderIntegrityHmac;
    /// <summary>
    /// Owned by this SA and disposed with it, which zeroes its DH private key and Ni.
    /// </summary>
    private readonly IkeSaInit _saInit;

    public byte[] SpiI => _saInit.SpiI;
    public byte[] SpiResponse { get; }
    public byte[] NonceResponder { get; }
    public IkeSaKeys Keys { get; }

    /// <summary>
    /// Reached in this class only through CreateFromRawResponse, after keys have been derived.
    /// </summary>
    private IkeSa(IkeSaInit saInit, byte[] spiResponder, byte[] nonceResponder, IkeSaKeys keys)
    {
        _saInit = saInit;
        SpiResponse = spiResponder;
        NonceResponder = nonceResponder;
        Keys = keys;

        _encryptor = new AesCbc(keys.SK_ei);
        _decryptor = new AesCbc(keys.SK_er);
        _initiatorIntegrityHmac = new HmacSha256_128(keys.SK_ai);
        _responderIntegrityHmac = new HmacSha256_128(keys.SK_ar);
    }

    /// <summary>
    /// The caller supplies the IV; this method only routes to the SK_ei cipher.
    /// </summary>
    public void Encrypt(ReadOnlySpan<byte> iv, ReadOnlySpan<byte> plaintext, Span<byte> destination)
        => _encryptor.Encrypt(iv, plaintext, destination);

    public void Decrypt(ReadOnlySpan<byte> iv, ReadOnlySpan<byte> ciphertext, Span<byte> destination)
        => _decryptor.Decrypt(iv, ciphertext, destination);

    public void GetAiHash(ReadOnlySpan<byte> data, Span<byte> destination)
        => _initiatorIntegrityHmac.GetHash(data, destination);

    public void GetArHash(ReadOnlySpan<byte> data, Span<byte> destination)
        => _responderIntegrityHmac.GetHash(data, destination);

    /// <summary>
    /// Parses a CREATE_CHILD_SA response — extracts the responder's Child SA SPI and
    /// derives ESP keys using the same RFC 7296 §2.17 formula as
    /// IKE_AUTH, but with fresh nonces (Ni=initiator, Nr=responder) so the keys are unique.
    /// </summary>
    public ChildSaKeys ParseChildSa(
        ReadOnlySpan<byte> rawResponse,
        byte[] newLocalSpi,
        byte[] initiatorNonce)
    {
        // TryParse returns null for input too short to hold a header, which is turned into an
        // exception here.
        var packet = ReceivedIkePacket.TryParse(rawResponse)
            ?? throw new InvalidDataException("CREATE_CHILD_SA response: packet too short");

        // The response is read only from the decrypted SK contents, so every later lookup works on
        // inner payloads.
        var decode = packet.DecryptSk(this);

        // Surface any rejection notify before trying to extract the SA
        foreach (var p in decode.Payloads)
        {
            if (!p.IsNotify) continue;
            var notifyType = NotifyPayload.GetType(p.Data);
            // Notify types below 16384 are error types in IKEv2 and status types start at 16384.
            // Any error notify fails the exchange, while status notifies are skipped.
            if ((ushort)notifyType < 16384)
                throw new InvalidDataException(
                    $"CREATE_CHILD_SA rejected by peer: {notifyType}");
        }

        // When SA is missing, the message lists any notifies the peer sent, to aid diagnosis.
        var saPayload = decode.Find(PayloadType.Sa)
            ?? throw new InvalidDataException("CREATE_CHILD_SA response missing SA payload" +
                                              DescribeNotifies(decode));

        // The parsed proposal carries the responder's ESP SPI and the chosen ESP algorithms and
        // key length.
        if (!NegotiatedEspAlgorithms.TryParse(saPayload.Data, out var negotiatedEsp))
            throw new InvalidDataException("Cannot extract ESP SPI from CREATE_CHILD_SA response");

        var noncePayload = decode.Find(PayloadType.Nonce)
            ?? throw new InvalidDataException("CREATE_CHILD_SA response missing Nonce");

        // Ni is the nonce this side sent in the request and Nr comes from the response. No DH
        // secret is passed, so this path has no PFS, and localIsInitiator keeps its default of
        // true.
        return DeriveChildSaKeys(newLocalSpi, negotiatedEsp.Spi, Keys.SK_d, initiatorNonce,
            noncePayload.Data, negotiatedEsp);
    }

    /// <summary>
    /// Parses a CREATE_CHILD_SA request from the responder (rekey scenario). Detects the
    /// REKEY_SA notify, verifies it targets <paramref name="activeOutboundSpi"/>, then
    /// derives new keys using the same nonce convention as IKE_SA rekey (Ni first, D-H
    /// shared secret prepended when PFS is present). The caller is responsible for
    /// building a CREATE_CHILD_SA response carrying the corresponding payloads.
    /// </summary>
    public ChildSaKeys ParseChildSaRekeyRequest(
        ReadOnlySpan<byte> rawRequest,
        byte[] newLocalSpi,
        byte[] responderNonce,
        ReadOnlySpan<byte> activeOutboundSpi,
        out NegotiatedEspAlgorithms negotiatedEsp,
        out byte[]? localDhPublicKey)
    {
        var packet = ReceivedIkePacket.TryParse(rawRequest)
            ?? throw new InvalidDataException("CREATE_CHILD_SA request: packet too short");

        var decode = packet.DecryptSk(this);

        // Only the first REKEY_SA notify is used. A CREATE_CHILD_SA request without one is
        // rejected here rather than treated as a new Child SA.
        var rekeySaNotify = decode.Payloads.FirstOrDefault(p =>
            p.IsNotify &&
            NotifyPayload.GetType(p.Data) == NotifyType.RekeySa)
            ?? throw new InvalidDataException(
                "CREATE_CHILD_SA request missing REKEY_SA notify — not a CHILD_SA rekey");

        // The notify data must match the currently active outbound SPI byte for byte. On a
        // mismatch both values are reported in hex.
        var targetSpi = NotifyPayload.GetData(rekeySaNotify.Data);
        if (!targetSpi.SequenceEqual(activeOutboundSpi))
            throw new InvalidDataException(
                $"REKEY_SA targets SPI {Convert.ToHexString(targetSpi)} but active outbound " +
                $"SPI is {Convert.ToHexString(activeOutboundSpi)}");

        var saPayload = decode.Find(PayloadType.Sa)
            ?? throw new InvalidDataException("CREATE_CHILD_SA request missing SA payload");

        // The out parameter is assigned only after a usable proposal is found. On any throw the
        // caller gets no value.
        if (!NegotiatedEspAlgorithms.TryParse(saPayload.Data, out var parsedNegotiated1))
            throw new InvalidDataException(
                "CREATE_CHILD_SA request contains no usable ESP proposal");
        negotiatedEsp = parsedNegotiated1;

        var noncePayload = decode.Find(PayloadType.Nonce)
            ?? throw new InvalidDataException("CREATE_CHILD_SA request missing Nonce");

        // PFS: when the initiator includes a KE payload, perform a fresh DH key exchange
        localDhPublicKey = null;
        // localDhPublicKey stays null when no KE payload arrives, which tells the caller not to
        // send a KE in its response.
        byte[]? dhSharedSecret = null;
        var kePayload = decode.Find(PayloadType.Ke);
        if (kePayload is not null)
        {
            // The key data must hold at least 256 bytes, the size of a MODP-2048 public value.
            if (!KePayload.IsValidKeyData(kePayload.Data, minKeyBytes: 256))
                throw new InvalidDataException("PFS CREATE_CHILD_SA: KE payload too short");

            // Only group 14 is accepted. Any other group number ends the exchange with an
            // exception.
            var requestedGroup = (DhGroup)KePayload.GetDhGroup(kePayload.Data);
            if (requestedGroup != DhGroup.Modp2048)
                throw new InvalidDataException(
                    $"PFS CREATE_CHILD_SA: DH group {requestedGroup} is not supported; " +
                    "only Group 14 (MODP-2048) is accepted");

            var peerPublicKey = KePayload.GetKeyData(kePayload.Data);
            // A fresh key pair is generated for each PFS rekey, and its public half is returned to
            // the caller through localDhPublicKey.
            var (dhPriv, dhPub) = DhGroup14.GenerateKeyPair();
            dhSharedSecret  = DhGroup14.ComputeSharedSecret(dhPriv, peerPublicKey);
            localDhPublicKey = dhPub;
        }

        // Here the peer started the exchange, so the request nonce is Ni and our nonce is Nr.
        // localIsInitiator: false makes outbound keys come from the second half of KEYMAT.
        return DeriveChildSaKeys(newLocalSpi, negotiatedEsp.Spi, Keys.SK_d, noncePayload.Data, responderNonce, negotiatedEsp, dhSharedSecret, localIsInitiator: false);
    }

    /// <summary>
    /// Builds a message suffix with one "Name(code)" entry per notify, or "Name(code)[HEX]" when it
    /// carries data. It returns an empty string when there are no notifies, so callers can append
    /// it unconditionally.
    /// </summary>
    private static string DescribeNotifies(DecodedIkeMessage message)
    {
        var notifies = message.Payloads
            .Where(p => p.IsNotify)
            .Select(p =>
            {
                var type = NotifyPayload.GetType(p.Data);
                var data = NotifyPayload.GetData(p.Data);
                return data.IsEmpty
                    ? $"{type}({(ushort)type})"
                    : $"{type}({(ushort)type})[{Convert.ToHexString(data)}]";
            })
            .ToArray();

        return notifies.Length > 0
            ? " — server returned notify(s): " + string.Join(", ", notifies)
            : "";
    }

    /// <summary>
    /// Runs prf+ with SK_d over Ni | Nr, or g^ir | Ni | Nr when a DH secret is given, then splits
    /// KEYMAT into two per-direction blocks. The first block holds initiator-to-responder keys and
    /// the second holds responder-to-initiator keys.
    /// </summary>
    internal static ChildSaKeys DeriveChildSaKeys(
        byte[] localSpi,
        byte[] remoteSpi,
        ReadOnlySpan<byte> childSaDerivationKey,
        ReadOnlySpan<byte> initiatorNonce,
        ReadOnlySpan<byte> responderNonce,
        NegotiatedEspAlgorithms negotiatedEsp,
        byte[]? dhSharedSecret   = null,
        bool    localIsInitiator = true)
    {
        bool    isGcm           = negotiatedEsp.EncryptionAlgorithm == Algos.Encryption.EncryptionAlgorithm.AesGcm16;
        int     encKeyBytes     = negotiatedEsp.EncKeyBytes;
        // GCM takes a 4-byte salt after each encryption key. Otherwise 32 bytes of integrity key
        // follow it.
        int     saltBytes       = isGcm ? 4 : 32;
        // AES-128-CBC gives 16 + 32 = 48 bytes per direction and 96 in total. AES-256-GCM gives 32
        // + 4 = 36 and 72 in total.
        int     perDirectionLen = encKeyBytes + saltBytes;
        int     totalLen        = perDirectionLen * 2;

        // keyMat is a rented buffer of exactly totalLen bytes. Every key is copied out with
        // ToArray before the rental is released at method exit.
        using var keyMatRent = RentedArray<byte>.Create(totalLen, out var keyMat);

        if (dhSharedSecret is not null)
        {
            // With PFS the DH shared secret goes in front of the nonces, as the prf+ seed.
            PrfHmacSha256.PrfPlus(
                childSaDerivationKey,
                ByteUtils.Concat(dhSharedSecret, initiatorNonce, responderNonce),
                keyMat);
        }
        else
        {
            // The buffer is sized exactly to the two nonces, so ConcatTo fills it completely.
            Span<byte> noncesBuf = stackalloc byte[initiatorNonce.Length + responderNonce.Length];
            ByteUtils.ConcatTo(initiatorNonce, responderNonce, noncesBuf);
            PrfHmacSha256.PrfPlus(childSaDerivationKey, noncesBuf, keyMat);
        }

        // The initiator sends with the first block and the responder with the second, so the two
        // sides' outbound and inbound keys mirror each other.
        int offsetOut = localIsInitiator ? 0               : perDirectionLen;
        int offsetIn  = localIsInitiator ? perDirectionLen : 0;

        // Split the key material into outbound and inbound keys.
        static ChildSaKeys DeriveKeySet(
            byte[]      localSpi,
            byte[]      remoteSpi,
            Span<byte>  mat,
            int         perDirectionLen,
            int         encKeyBytes,
            int         offsetOut,
            int         offsetIn,
            bool        isGcm)
        {
            // CBC trace for an initiator with 16-byte keys: EncKeyOut is [0,16), IntegKeyOut is
            // [16,48), EncKeyIn is [48,64) and IntegKeyIn is [64,96).
            if (!isGcm)
            {
                return new CbcChildSaKeys
                {
                    LocalSpi     = localSpi,
                    RemoteSpi    = remoteSpi,
                    EncKeyOut    = mat[offsetOut..( offsetOut + encKeyBytes)].ToArray(),
                    EncKeyIn     = mat[offsetIn ..( offsetIn  + encKeyBytes)].ToArray(),
                    IntegKeyOut  = mat[(offsetOut + encKeyBytes)..(offsetOut + perDirectionLen)].ToArray(),
                    IntegKeyIn   = mat[(offsetIn  + encKeyBytes)..(offsetIn  + perDirectionLen)].ToArray(),
                };
            }
            // GCM uses the same layout, but each 4-byte salt replaces the integrity key and sits
            // right after its encryption key.
            return new GcmChildSaKeys
            {
                LocalSpi  = localSpi,
                RemoteSpi = remoteSpi,
                EncKeyOut = mat[offsetOut..(offsetOut + encKeyBytes)].ToArray(),
                EncKeyIn  = mat[offsetIn ..(offsetIn  + encKeyBytes)].ToArray(),
                SaltOut   = mat[(offsetOut + encKeyBytes)..(offsetOut + perDirectionLen)].ToArray(),
                SaltIn    = mat[(offsetIn  + encKeyBytes)..(offsetIn  + perDirectionLen)].ToArray(),
            };
        }

        // A CBC or GCM key object is returned depending on the negotiated encryption algorithm.
        return DeriveKeySet(localSpi, remoteSpi, keyMat, perDirectionLen, encKeyBytes, offsetOut, offsetIn, isGcm);
    }

    public static IkeSa CreateFromRawResponse(IkeSaInit ikeSaInit, ReadOnlySpan<byte> rawResponse)
    {
        var packet = ReceivedIkePacket.TryParse(rawResponse)
            ?? throw new InvalidDataException("IKE_SA_INIT response too short");

        // SPIr is copied out of the packet because the header view depends on the caller's input
        // buffer.
        var spiResponder = packet.Header.SpiR.ToArray();
        // IKE_SA_INIT is not encrypted, so its payloads are parsed directly without DecryptSk.
        var message      = packet.ParsePayloads();

        // Surface any rejection notify before trying to parse the SA payload
        foreach (var p in message.Payloads)
        {
            if (p.IsNotify)
            {
                var notifyType = NotifyPayload.GetType(p.Data);
                // This uses the same error-range test as the CREATE_CHILD_SA paths, but throws
                // InvalidOperationException instead of InvalidDataException.
                if ((ushort)notifyType < 16384)
                    throw new InvalidOperationException(
                        $"IKE_SA_INIT rejected by peer: {notifyType} ({notifyType})");
            }
        }

        var saPayload = message.Find(PayloadType.Sa)
            ?? throw new InvalidDataException("IKE_SA_INIT response missing SA payload");

        // The responder must return an IKE proposal that this code can parse, or the exchange
        // fails.
        if (!NegotiatedIkeSaAlgorithms.TryParse(saPayload.Data, out var negotiated))
            throw new InvalidDataException("IKE_SA_INIT response SA payload contains no valid IKE proposal");

        var noncePayload = message.Find(PayloadType.Nonce)
            ?? throw new InvalidDataException("IKE_SA_INIT response missing Nonce");

        var kePayload = message.Find(PayloadType.Ke)
            ?? throw new InvalidDataException("IKE_SA_INIT response missing KE");

        // Rejects KE data shorter than a 2048-bit public value before any DH computation.
        if (!KePayload.IsValidKeyData(kePayload.Data, minKeyBytes: 256))
            throw new InvalidDataException("KE payload too short");

        var peerPublicKey = KePayload.GetKeyData(kePayload.Data);
        // g^ir is computed with the private key created when ikeSaInit was constructed.
        var dhShared = ikeSaInit.GetGxy(peerPublicKey);

        var keyMaterial = GetDerivedKeys(dhShared, noncePayload.Data, spiResponder, ikeSaInit, negotiated);

        // The responder nonce is kept on the SA alongside the derived keys.
        return new IkeSa(ikeSaInit, spiResponder, noncePayload.Data, keyMaterial);
    }

    /// <summary>
    /// Accepts only one suite: PRF HMAC-SHA-256, integrity HMAC-SHA-256-128, AES-CBC with a 128- or
    /// 256-bit key, and DH group 14. Anything else throws NotSupportedException before any key is
    /// derived.
    /// </summary>
    private static IkeSaKeys GetDerivedKeys(
        ReadOnlySpan<byte> dhSharedSecret,
        ReadOnlySpan<byte> responderNonce,
        ReadOnlySpan<byte> spiResponder,
        IkeSaInit ikeSaInit,
        NegotiatedIkeSaAlgorithms negotiatedAlgorithms)
    {
        if (negotiatedAlgorithms.Prf != PrfAlgorithm.HmacSha2_256)
            throw new NotSupportedException($"IKE PRF {negotiatedAlgorithms.Prf} is not supported");

        if (negotiatedAlgorithms.Integrity != IntegrityAlgorithm.HmacSha2_256_128)
            throw new NotSupportedException($"IKE integrity {negotiatedAlgorithms.Integrity} is not supported");

        if (negotiatedAlgorithms.EncAlg != EncryptionAlgorithm.AesCbc)
            throw new NotSupportedException($"IKE encryption {negotiatedAlgorithms.EncAlg} is not supported");

        if (negotiatedAlgorithms.DhGroup != DhGroup.Modp2048)
            throw new NotSupportedException($"DH group {negotiatedAlgorithms.DhGroup} is not supported");

        // For example, 256 bits gives 32 bytes and 128 gives 16. A 192-bit key gives 24 and is
        // rejected.
        int encKeyBytes = negotiatedAlgorithms.EncKeyBits / 8;
        if (encKeyBytes != 16 && encKeyBytes != 32)
            throw new NotSupportedException(
                $"AES-CBC key length {negotiatedAlgorithms.EncKeyBits} bits is not supported");

        // The total is five 32-byte keys plus two encryption keys: 192 bytes for AES-128 and 224
        // bytes for AES-256.
        int totalKeyMaterialLength =
            32 +            // SK_d
            32 +            // SK_ai
            32 +            // SK_ar
            encKeyBytes +   // SK_ei
            encKeyBytes +   // SK_er
            32 +            // SK_pi
            32;             // SK_pr

        Span<byte> nonces = stackalloc byte[ikeSaInit.Ni.Length + responderNonce.Length];
        ByteUtils.ConcatTo(ikeSaInit.Ni, responderNonce, nonces);

        Span<byte> prfKey = stackalloc byte[32];
        // SKEYSEED = prf(Ni | Nr, g^ir). The nonces serve as the HMAC key and the DH secret as the
        // data.
        PrfHmacSha256.Prf(nonces, dhSharedSecret, prfKey);

        Span<byte> otherInputs = stackalloc byte[nonces.Length + ikeSaInit.SpiI.Length + spiResponder.Length];
        // The prf+ seed is Ni | Nr | SPIi | SPIr, in that order.
        ByteUtils.ConcatTo(nonces, ikeSaInit.SpiI, spiResponder, otherInputs);

        var keyMaterial = new byte[totalKeyMaterialLength];
        // prf+ is keyed with SKEYSEED and fills exactly the length that IkeSaKeys expects to
        // slice.
        PrfHmacSha256.PrfPlus(prfKey, otherInputs, keyMaterial);

        // encKeyBytes must match the value used for totalKeyMaterialLength, or IkeSaKeys would
        // slice at the wrong offsets.
        return new IkeSaKeys(keyMaterial, encKeyBytes);
    }

    /// <summary>
    /// Builds an encrypted IKE message containing the provided inner payloads.
    /// The inner payloads are serialized and concatenated before encryption.
    /// </summary>
    public EncryptedMessage BuildEncryptedMessage(
        IReadOnlyList<IkePayload> innerPayloads,
        uint messageId,
        ExchangeType exchange = ExchangeType.IkeAuth,
        IkeFlags flags = IkeFlags.Initiator)
    {
        // The SK payload's Next Payload field names the first inner payload, or None when there
        // are no inner payloads.
        var firstInnerType = innerPayloads.Count > 0
            ? innerPayloads[0].Type
            : PayloadType.None;

        var innerBytes = innerPayloads.Count > 0
            ? PayloadExt.SerializeAndConcat(innerPayloads)
            : [];

        ReadOnlySpan<byte> inner = innerBytes;
        // Adds one byte for the trailing Pad Length byte.
        int plainLength    = inner.Length + 1; // Pad Length byte
        // Pads to the 16-byte AES block. Example: 40 inner bytes give 41, 41 % 16 = 9, so 7 bytes
        // of padding make 48.
        int paddingLength  = plainLength % 16 == 0 ? 0 : 16 - (plainLength % 16);
        // Continuing the example: 16 IV + 40 + 7 + 1 + 16 ICV = 80 bytes.
        int encryptedLength = 16 + inner.Length + paddingLength + 1 + 16; // IV + ciphertext + ICV
        // Continuing the example: 28 + 4 + 80 = 112. The length is fixed before encryption because
        // the header bytes are handed to EncryptSk.
        int messageLength   = 28 + 4 + encryptedLength; // IKE header + generic payload header

        var header = IkeHeader.Create(
            _saInit.SpiI, SpiResponse, PayloadType.Sk, exchange, flags, messageId, (uint)messageLength);

        // The header is serialized first because EncryptSk receives the header bytes along with
        // the plaintext.
        Span<byte> hdrBuffer = stackalloc byte[28];
        header.WriteTo(hdrBuffer);
        var encryptedPayload = EncryptSk(inner, hdrBuffer, firstInnerType);

        var packet = new byte[hdrBuffer.Length + encryptedPayload.Length];
        hdrBuffer.CopyTo(packet);
        encryptedPayload.CopyTo(packet, hdrBuffer.Length);

        IkePacket.EnsureConsistentLength(packet);
        return new EncryptedMessage(packet, messageId);
    }

    public void Dispose()
    {
        _encryptor.Dispose();
        _decryptor.Dispose();
        _initiatorIntegrityHmac.Dispose();
        _responderIntegrityHmac.Dispose();
        // After this call the IkeSaInit's Ni and DH private key are zeroed, so they must not be
        // read again.
        _saInit.Dispose();
    }
}
