using System.IO;
using System.Net;
using System.Security.Authentication;
using TordaRen.IpSec.Constants;
using TordaRen.IpSec.Ike.Auth.Keys;
using TordaRen.IpSec.Ike.Init;
using TordaRen.IpSec.Ike.Payloads;
using TordaRen.IpSec.Ike.Message;

namespace TordaRen.IpSec.Ike.Auth;

public class IkeChildSa
{
    // Notify types below this value are errors; from it on they are status notifies.
    private const ushort FirstStatusNotifyType = 16384;

    public ChildSaKeys ChildSaKeys { get; }
    public NegotiatedEspAlgorithms NegotiatedEsp { get; }
    public IPAddress? AssignedIp { get; }
    public IPAddress? DnsServer { get; }

    // Computes ChildSaKeys from the IKE SA keys.
    private IkeChildSa(byte[] localSpi, byte[] remoteSpi,
        IkeSaInit ikeSaInit, IkeSa ikeSa, NegotiatedEspAlgorithms esp,
        IPAddress? assignedIp, IPAddress? dnsServer)
    {
        NegotiatedEsp = esp;
        ChildSaKeys = IkeSa.DeriveChildSaKeys(localSpi, remoteSpi,
            ikeSa.Keys.SK_d, ikeSaInit.Ni, ikeSa.NonceResponder, esp);
        AssignedIp = assignedIp;
        DnsServer = dnsServer;
    }

    // Creates a ChildSa from the Final IKE_AUTH response: parses the server's ESP SPI + CP Reply.
    // Returns null if the server decided not to create a CHILD_SA (rare).
    // Throws AuthenticationException if the message contains an error Notify.
    public static IkeChildSa? CreateFromFinalAuthResponse(
        string userName, byte[] localSpi, IkeSaInit ikeSaInit, IkeSa ikeSa, DecodedIkeMessage message)
    {
        // Server some time sends Authentication-Failed (24) with empty payloads instead of AUTH+SA.
        foreach (var p in message.Payloads)
        {
            if (!p.IsNotify)
                continue;

            var notifyType = NotifyPayload.GetType(p.Data);
            // Status notifies from 16384 up, such as INITIAL_CONTACT, are allowed; any error
            // notify stops the exchange.
            if ((ushort)notifyType < FirstStatusNotifyType)
            {
                if (notifyType == NotifyType.AuthenticationFailed)
                    throw new AuthenticationException(
                        "IKE_AUTH rejected: AUTHENTICATION_FAILED (24). " +
                        "MSCHAPv2 credentials may be wrong. Username='" + userName + "'");
                // Error notifies other than AUTHENTICATION_FAILED are treated as bad data rather
                // than as an authentication failure.
                throw new InvalidDataException($"Server rejected IKE_AUTH: {notifyType}");
            }
        }

        var saPayload = message.Find(PayloadType.Sa);
        if (saPayload == null)
            return null; // server declined to create CHILD_SA (no notify either)

        // The responder's ESP SPI comes from the accepted proposal and becomes the remote SPI of
        // the child SA.
        if (!NegotiatedEspAlgorithms.TryParse(saPayload.Data, out var esp))
            throw new InvalidDataException("Cannot extract server ESP SPI from final AUTH response");

        var cp = message.Find(PayloadType.Config);
        // Without a CP reply, the assigned IP and the DNS server both stay null.
        var (assignedIp, dnsServer) = cp is null
            ? (null, null)
            : CpPayload.ParseReply(cp.Data);

        return new IkeChildSa(localSpi, esp.Spi, ikeSaInit, ikeSa, esp, assignedIp, dnsServer);
    }
}
