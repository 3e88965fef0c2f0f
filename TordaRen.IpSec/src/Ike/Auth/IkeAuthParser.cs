using System.IO;
using TordaRen.IpSec.Constants;
using TordaRen.IpSec.Ike.Message;

namespace TordaRen.IpSec.Ike.Auth;

// Pure-data parsers for an IKE_AUTH response. No network, no crypto — just
// navigate decoded payloads and pull out the bits Create needs (EAP packet,
// cert data, IDr, auth blob).
internal static class IkeAuthParser
{
    // First IKE_AUTH response — server's IDr + optional Cert + EAP Request/Identity.
    // EAP bytes go verbatim into the caller's EAP loop; cert & IDr go into AUTH verify.
    public static (byte[] EapPacket, byte[]? ServerCert, byte[] ServerIdr) ParseFirstAuthResponse(DecodedIkeMessage message)
    {
        // Server may reject first IKE_AUTH instead of sending EAP Request/Identity.
        message.ThrowOnFatalNotify("Server sent error notify in IKE_AUTH response");
        // Copies the EAP bytes through without changes; the EAP session parses them.
        var eapPacket = message.Find(PayloadType.Eap)?.Data;
        if (eapPacket == null)
            throw new InvalidDataException("Server first IKE_AUTH response has no EAP payload");

        var certPayload = message.Find(PayloadType.Cert);
        // Drops the first byte of the CERT data, which is the encoding type; only data longer than
        // one byte counts, so an empty certificate becomes null.
        var serverCert = certPayload?.Data is { Length: > 1 } cd ? cd[1..] : null;

        // IDr must be kept, because verifying the responder AUTH in the final step needs it.
        var serverIdr = message.Find(PayloadType.Idr)?.Data;
        if (serverIdr == null)
            throw new InvalidDataException("Server first IKE_AUTH response has no IDr payload");

        return (eapPacket, serverCert, serverIdr);
    }

    /// <summary>
    /// A missing EAP payload gives an empty array rather than null; the EAP loop then treats the
    /// round as having no success code.
    /// </summary>
    public static byte[] ParseEapRound(DecodedIkeMessage message)
    {
        message.ThrowOnFatalNotify("Server error during EAP");
        return message.Find(PayloadType.Eap)?.Data ?? [];
    }

    public static byte[]? ParseAuthData(DecodedIkeMessage message)
    {
        var authPayload = message.Find(PayloadType.Auth);
        // Skips the 4-byte AUTH header (method plus reserved bytes); an AUTH payload of 4 bytes or
        // fewer returns null.
        return authPayload?.Data is { Length: > 4 } d ? d[4..] : null;
    }
}
