using System.Security.Cryptography;
using TordaRen.IpSec.Constants;
using TordaRen.IpSec.Ike.Message;
using TordaRen.IpSec.Ike.Payloads;
using TordaRen.IpSec.Ike.Init;
using static TordaRen.IpSec.Ike.Message.PayloadExt;
using static TordaRen.IpSec.Ike.Payloads.IkeFragmentation;
using static TordaRen.IpSec.Ike.Payloads.IkePayloadBuilder;

namespace TordaRen.IpSec.Ike.Auth;

// Builds the first IKE_AUTH request (ID + EAP negotiation payloads).
public class IkeAuthInit
{
    /// <summary>
    /// Holds the IKE_SA_INIT exchange; the fragmenter reads from it alongside the IKE SA that
    /// encrypts each request.
    /// </summary>
    private readonly IkeSaInit _saInit;
    private readonly IkeSa _saResponse;
    private readonly byte[] _idBody;
    public byte[] IdBodyForAuth { get; }
    /// <summary>
    /// Four random bytes sent in the ESP proposal of the first IKE_AUTH; the child SA built from
    /// the final response is keyed with this same SPI.
    /// </summary>
    public byte[] LocalSpi { get; }

    public IkeAuthInit(IkeSaInit saInit, IkeSa saResponse, string username, IdType idType)
    {
        _saInit = saInit;
        _saResponse = saResponse;
        _idBody = BuildIdBody(username, idType);
        // Exposes the same ID body that goes into IDi so the final AUTH is computed over exactly
        // the bytes that were sent.
        IdBodyForAuth = _idBody;
        LocalSpi = RandomNumberGenerator.GetBytes(4);
    }

    // Encrypts the first IKE_AUTH request and splits it into fragments when needed.
    public IReadOnlyList<byte[]> BuildFirstAuthFragments()
    {
        var payloads = BuildFirstAuthInner();
        // The first IKE_AUTH always goes out as message ID 1, since IKE_SA_INIT took ID 0.
        var encrypted = _saResponse.BuildEncryptedMessage(payloads, 1, ExchangeType.IkeAuth, IkeFlags.Initiator);
        // Receives the plaintext payloads as well as the encrypted message, because fragments are
        // encrypted separately and must be rebuilt from the inner payloads.
        return FragmentIfNeeded(_saInit, _saResponse, encrypted, payloads);
    }

    // Builds inner (plaintext) payloads for the first IKE_AUTH request.
    private List<IkePayload> BuildFirstAuthInner() => new()
    {
        PayloadType.Idi.ToPayload(_idBody),          // 1. IDi
        BuildCertReq(),                              // 2. CERTREQ
        BuildEapOnlyNotify(),                        // 3. EAP_ONLY_AUTHENTICATION
        BuildEmptyNotify(NotifyType.Ikev2FragmentationSupported), // 4. IKEV2_FRAG
        BuildEmptyNotify(NotifyType.InitialContact),              // 5. INITIAL_CONTACT
        BuildEmptyNotify(NotifyType.HttpCertLookupSupported),     // 6. HTTP_CERT_LOOKUP_SUPPORTED
        BuildEmptyNotify(NotifyType.MobikeSupported),             // 7. MOBIKE_SUPPORTED
        PayloadType.Config.ToPayload(CpPayload.BuildRequest()),
        NegotiatedEspAlgorithms.BuildProposal(LocalSpi),
        BuildTsi(),
        BuildTsr(),
    };

    // Builds a CREATE_CHILD_SA request that rekeys the child SA.
    // Outputs the new local SPI and the new initiator nonce.
    public EncryptedMessage BuildCreateChildSaRequest(
        uint messageId, byte[] replacedLocalSpi, out byte[] newLocalSpi, out byte[] ni,
        NegotiatedEspAlgorithms esp)
    {
        // A fresh SPI for every rekey; the old one is carried in the REKEY_SA notify so the peer
        // knows which child SA is being replaced.
        newLocalSpi = RandomNumberGenerator.GetBytes(4);
        // A 32-byte initiator nonce; the caller needs it through the out parameter to derive the
        // keys of the new child SA.
        ni = RandomNumberGenerator.GetBytes(32);
        var payloads = new List<IkePayload>()
        {
            BuildRekeySaNotify(replacedLocalSpi), // Notify(REKEY_SA) for the SPI being replaced
            esp.BuildRekeyProposal(newLocalSpi),  // SA proposal from the negotiated algorithms
            PayloadType.Nonce.ToPayload(ni),
            BuildTsi(),
            BuildTsr(),
        };
        // The caller picks the message ID, since at this point the exchange counter lives outside
        // this class.
        return _saResponse.BuildEncryptedMessage(payloads, messageId, ExchangeType.CreateChildSa, IkeFlags.Initiator);
    }
}
