/*
 * Computes and checks the MSK-based AUTH values for the last IKE_AUTH round trip. BuildFinalAuth
 * derives the initiator's AUTH from the EAP MSK and signed octets made of our IKE_SA_INIT request,
 * the responder nonce and a PRF of the IDi body under SK_pi, then wraps it in an encrypted
 * IKE_AUTH message through the IkeSa. VerifyResponderAuth rebuilds the responder's expected value
 * from the IKE_SA_INIT response, our nonce and a PRF of the IDr body under SK_pr, and compares it
 * in fixed time. Both sides share ComputeMskAuthData, so the two values differ only in their
 * signed octets. The IDi body must already be captured in ikeAuthInit before BuildFinalAuth runs.
 */
using System.Security.Authentication;
using System.Security.Cryptography;
using TordaRen.IpSec.Algos.Prf;

using TordaRen.IpSec.Constants;
using TordaRen.IpSec.Ike.Payloads;
using TordaRen.IpSec.Ike.Message;
using TordaRen.IpSec.Ike.Init;


namespace TordaRen.IpSec.Ike.Auth;

public class IkeAuthFinal
{
    /// <summary>
    /// Selects how BuildFinalAuth derives AUTH; only EapMsk is handled and any other value throws.
    /// </summary>
    private readonly IkeFinalAuthKeySource finalAuthKeySource;
    /// <summary>
    /// Must be bare IKE bytes; BuildInitiatorSignedOctets throws if they begin with the Non-ESP
    /// marker.
    /// </summary>
    private readonly byte[] ikeInitMessage;
    private readonly byte[] ikeResponseMessage;
    /// <summary>
    /// Our own nonce, used only in the responder's signed octets; the responder nonce is read from
    /// ikeSa instead.
    /// </summary>
    private readonly byte[] initiatorNonce;
    private readonly IkeAuthInit ikeAuthInit;
    private readonly IkeSa ikeSa;

    public IkeAuthFinal(
        IkeFinalAuthKeySource finalAuthKeySource,
        byte[] ikeInitMessage,
        byte[] ikeResponseMessage,
        byte[] initiatorNonce,
        IkeAuthInit ikeAuthInit,
        IkeSa ikeSa)
    {
        this.finalAuthKeySource = finalAuthKeySource;
        this.ikeInitMessage = ikeInitMessage;
        this.ikeResponseMessage = ikeResponseMessage;
        this.initiatorNonce = initiatorNonce;
        this.ikeAuthInit = ikeAuthInit;
        this.ikeSa = ikeSa;
    }

    /// <summary>
    /// Builds the initiator's final IKE_AUTH packet using the MSK derived from the EAP-MSCHAPv2 exchange.
    /// RFC 7296 §2.15: key_material_msk = MSK[0..32], AUTH data = prf(prf(mskMaterial, "Key Pad for IKEv2"), SignedOctets).
    /// This explicitly proves knowledge of the negotiated EAP session key to the server (responder).
    /// </summary>
    public EncryptedMessage BuildFinalAuth(uint messageId, byte[] msk)
    {
        byte[] authData;

        switch (finalAuthKeySource)
        {
            case IkeFinalAuthKeySource.EapMsk:
                authData = ComputeMskAuthData(msk, BuildInitiatorSignedOctets());
                break;
            default:
                throw new InvalidOperationException($"Unsupported final AUTH key source: {finalAuthKeySource}");
        }

        // The message carries the AUTH payload alone.
        var payloads = new List<IkePayload>
        {
            IkePayloadBuilder.BuildAuthPayload(authData)
        };

        return ikeSa.BuildEncryptedMessage(
            payloads,
            messageId: messageId,
            exchange: ExchangeType.IkeAuth,
            flags: IkeFlags.Initiator);
    }

    /// <summary>
    /// RFC 7296 §2.15 mutual authentication: verifies the responder's AUTH payload.
    /// Responder signature = prf(prf(MSK[0..32], "Key Pad for IKEv2"), SignedOctets)
    /// where SignedOctets = ResponseIkeMessage || initiatorNonce || prf(SK_pr, IDr body).
    /// Throws AuthenticationException on mismatch or if no server AUTH is present.
    /// </summary>
    public void VerifyResponderAuth(byte[] msk, byte[] idrBody, byte[]? serverAuthData)
    {
        // A missing AUTH payload is treated as an authentication failure rather than skipped.
        if (serverAuthData == null)
            throw new AuthenticationException(
                "Server did not send an AUTH payload in the final IKE_AUTH response — cannot verify responder identity");

        byte[] expected = ComputeMskAuthData(msk, BuildResponderSignedOctets(idrBody));
        // FixedTimeEquals also returns false on a length mismatch, so a server value that is not
        // 32 bytes fails.
        if (!CryptographicOperations.FixedTimeEquals(expected, serverAuthData))
            throw new AuthenticationException(
                "Server AUTH payload verification failed — possible man-in-the-middle");
    }

    private static byte[] ComputeMskAuthData(byte[] msk, byte[] signedOctets)
    {
        // Only the first 32 bytes of the MSK are used: a 64-byte MSK contributes bytes 0 to 31,
        // while a 16-byte MSK throws here.
        if (msk.Length < 32)
            throw new InvalidOperationException($"EAP MSK too short ({msk.Length} bytes, need ≥{32})");

        ReadOnlySpan<byte> mskMaterial = msk.AsSpan(0, 32);

        Span<byte> mskPrfKey = stackalloc byte[32];
        // First pass keys HMAC-SHA256 with the MSK slice over the ASCII pad string; the second
        // keys with that 32-byte result over the signed octets, so the AUTH value is 32 bytes for
        // any input length.
        PrfHmacSha256.Prf(mskMaterial, "Key Pad for IKEv2"u8, mskPrfKey);

        var authData = new byte[32];
        PrfHmacSha256.Prf(mskPrfKey, signedOctets, authData);
        return authData;
    }

    private byte[] BuildInitiatorSignedOctets()
    {
        byte[] nonceR = ikeSa.NonceResponder;
        // The IDi body is hashed with SK_pi, the initiator-side key.
        byte[] idForSign = ComputeIdHash(ikeSa.Keys.SK_pi, IdBodyForAuth());
        bool startsWithNonEspMarker = IkePacket.StartsWithNonEspMarker(ikeInitMessage);
        // A leading Non-ESP marker would add four bytes to the signed octets, so the responder's
        // computation over the IKE message would not match.
        if (startsWithNonEspMarker)
            throw new InvalidOperationException(
                $"InitMsgBytes begins with Non-ESP marker — AUTH signature would be invalid");

        // Order is request bytes, then responder nonce, then the ID hash.
        return ByteUtils.Concat(ikeInitMessage, nonceR, idForSign);
    }

    private byte[] BuildResponderSignedOctets(byte[] idrBody)
    {
        // Mirrors the initiator side with SK_pr, the IKE_SA_INIT response and our nonce.
        byte[] idHash = ComputeIdHash(ikeSa.Keys.SK_pr, idrBody);
        return ByteUtils.Concat(ikeResponseMessage, initiatorNonce, idHash);
    }

    private byte[] IdBodyForAuth()
    {
        // An empty array counts as not captured, so an empty ID is never signed.
        if (ikeAuthInit.IdBodyForAuth.Length > 0)
            return ikeAuthInit.IdBodyForAuth;

        throw new InvalidOperationException("IDi for AUTH was not captured — BuildFirstAuth must run before BuildFinalAuth");
    }

    private static byte[] ComputeIdHash(ReadOnlySpan<byte> macKey, byte[] idBody)
    {
        var hash = new byte[32];
        PrfHmacSha256.Prf(macKey, idBody, hash);
        return hash;
    }
}
