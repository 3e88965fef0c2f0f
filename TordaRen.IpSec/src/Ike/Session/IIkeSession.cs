using System.Net;
using TordaRen.IpSec.Constants;
using TordaRen.IpSec.Ike.Auth.Keys;
using TordaRen.IpSec.Ike.Message;
using TordaRen.IpSec.Sockets;

namespace TordaRen.IpSec.Ike.Session;

/// <summary>
/// The session interface for the IKEv2 protocol.
/// </summary>
public interface IIkeSession : IAsyncDisposable
{
    /// <summary>VPN-assigned private IP address.</summary>
    IPAddress AssignedIp { get; }

    /// <summary>VPN-assigned DNS server.</summary>
    IPAddress DnsServer { get; }

    /// <summary>Absolute UTC expiry of the current CHILD_SA.</summary>
    DateTime ChildSaExpiryUtc { get; }

    /// <summary>True if NAT was detected between this client and the VPN server.</summary>
    bool NatDetected { get; }

    /// <summary>ESP keying material produced by the IKE_AUTH exchange. A transport with an ESP layer
    /// builds its session from these keys via <c>EspSession.Create</c>; a BYO transport has
    /// no ESP layer and simply ignores this property.</summary>
    ChildSaKeys ChildSaKeys { get; }

    /// <summary>The live UDP/ESP transport socket. BYO callers use it to exchange the tunnel's
    /// already-transformed datagrams on the port the IKE exchange completed on.</summary>
    TunnelUdpClient TunnelSocket { get; }

    /// <summary>Build an encrypted IKEv2 INFORMATIONAL response (generic ACK — no payload) to a
    /// server-initiated DPD/keepalive; the caller sends it on <c>TunnelSocket</c>. RFC 7296 §1.4.1/§3.1.</summary>
    EncryptedMessage BuildInformationalResponse(uint messageId);

    /// <summary>Suppress the best-effort IKE delete that dispose normally sends. Idempotent.</summary>
    void SkipGracefulClose();

    /// <summary>Build an encrypted CREATE_CHILD_SA response carrying a Notify error (never a
    /// NONCE/KE or SA payload), so the peer gets a well-formed refusal.</summary>
    EncryptedMessage BuildCreateChildSaErrorResponse(uint serverMsgId, NotifyType error);

    /// <summary>
    /// Build an unsent CREATE_CHILD_SA request (RFC 7296 §1.3.2) to rekey an existing CHILD_SA before it expires.
    /// Out-params report the fresh local SPI (4 bytes, big-endian) and the fresh Ni nonce.
    /// </summary>
    EncryptedMessage BuildCreateChildSaRequest(uint messageId, out byte[] newLocalSpi, out byte[] ni);

    /// <summary>
    /// Build an unsent INFORMATIONAL Delete request (RFC 7296 §1.4.1) for a CHILD_SA SPI.
    /// </summary>
    EncryptedMessage BuildDeleteChildSaRequest(uint messageId, byte[] inboundSpi);

    /// <summary>
    /// Build an unsent IKEv2 INFORMATIONAL request (RFC 7296 §1.4.1) carrying no payload. Useful as a liveness probe.
    /// </summary>
    EncryptedMessage BuildInformationalRequest(uint messageId);

    /// <summary>
    /// Parse a CREATE_CHILD_SA response to a request built by <see cref="BuildCreateChildSaRequest"/>, using the local SPI
    /// and Ni nonce captured at request time.
    /// </summary>
    void ParseCreateChildSaResponse(ReadOnlySpan<byte> rawResponse, byte[] newLocalSpi, byte[] ni);

    /// <summary>
    /// Classify a decrypted server-initiated CREATE_CHILD_SA REQUEST per its payloads.
    /// </summary>
    CreateChildSaKind ClassifyCreateChildSaRequest(ReadOnlySpan<byte> rawRequest);

    /// <summary>
    /// Build, sealed for the caller's own transport, the CREATE_CHILD_SA response to a decrypted server-initiated rekey request.
    /// The new keys are not used until <see cref="CommitRekey"/> is called.
    /// </summary>
    EncryptedMessage BuildCreateChildSaRekeyResponse(ReadOnlySpan<byte> rawRequest, uint serverMsgId, out ChildSaKeys newKeys);

    /// <summary>
    /// Swap the live CHILD_SA keys to the rekeyed set (RFC 7296 §2.8). BYO callers invoke this after successfully sending the built CREATE_CHILD_SA response.
    /// </summary>
    void CommitRekey(ChildSaKeys newKeys);

    /// <summary>
    /// Parse a decrypted INFORMATIONAL request and report its content.
    /// </summary>
    InformationalContent ParseInformational(ReadOnlySpan<byte> rawRequest);

    /// <summary>
    /// Reserve the next outbound IKE message id, incrementing the running IKE counter.
    /// </summary>
    uint AllocateMessageId();

    /// <summary>
    /// Inform the peer that the local IP address changed (RFC 4555 UPDATE_SA_ADDRESSES).
    /// Returns true when the peer accepted the change.
    /// </summary>
    Task<bool> UpdateSaAddressesAsync(IPAddress newLocalIp, CancellationToken ct);
}

/// <summary>
/// Kind of an inbound decrypted CREATE_CHILD_SA request.
/// </summary>
public enum CreateChildSaKind
{
    /// <summary>Server-initiated rekey of the CHILD_SA.</summary>
    ChildSaRekey,

    /// <summary>Server-initiated rekey of the IKE SA itself (RFC 7296 §2.18).</summary>
    IkeSaRekey,

    /// <summary>Server sent an SKF fragment (RFC 7383).</summary>
    Fragmented,

    /// <summary>Unrecognised mix (unknown type with critical bit, etc.).</summary>
    Unknown,

    /// <summary>Request that could not be authenticated.</summary>
    Unauthenticated,

    /// <summary>CREATE_CHILD_SA without a REKEY_SA notify: a new CHILD_SA, which this client does not take.</summary>
    ChildSaNoRekeyOption,

    /// <summary>CHILD_SA rekey carrying a KE payload (PFS).</summary>
    Dh,

    /// <summary>Request whose payloads could not be read.</summary>
    Unparseable,
}

/// <summary>
/// Kind of an inbound decrypted INFORMATIONAL request.
/// </summary>
public enum InformationalKind
{
    /// <summary>Empty request body — server-initiated DPD/keepalive probe.</summary>
    Dpd,

    /// <summary>Delete payload addressing the IKE SA (ProtocolId=1).</summary>
    IkeSaDelete,

    /// <summary>Delete payload addressing a CHILD_SA (ProtocolId=3).</summary>
    ChildSaDelete,

    /// <summary>Encrypted Fragment payload (RFC 7383).</summary>
    Fragmented,

    /// <summary>Request that could not be authenticated; it is discarded.</summary>
    Unauthenticated,
}
