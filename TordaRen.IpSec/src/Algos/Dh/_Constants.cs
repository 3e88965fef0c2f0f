/*
 * Groups the numeric codes and byte layouts that the library writes into and reads from IKEv2, ESP
 * and EAP-MSCHAPv2 messages. They are spread over several namespaces so each sits beside the
 * algorithm or protocol code that uses it. Values are the on-wire numbers from the cited RFCs.
 * Each explicit underlying type follows the width of the field it fills: ushort for 16-bit
 * transform IDs and notify types, byte for one-byte header fields. The layout classes give fixed
 * byte offsets inside SA proposal and transform substructures.
 */
namespace TordaRen.IpSec.Algos.Dh
{
    public enum DhGroup : ushort
    {
        /// <summary>
        /// Transform ID for the Diffie-Hellman transform; DhGroup14 exposes this value as its
        /// DhGroup constant.
        /// </summary>
        Modp2048 = 14,
    }
}

namespace TordaRen.IpSec.Algos.Encryption
{
    public enum EncryptionAlgorithm : ushort
    {
        /// <summary>
        /// Transform IDs carried in Encryption transforms; AesCbc and AesGcm16 each expose their
        /// own value.
        /// </summary>
        AesCbc = 12,
        AesGcm16 = 20,
    }
}

namespace TordaRen.IpSec.Algos.Integrity
{
    public enum IntegrityAlgorithm : ushort
    {
        /// <summary>
        /// HMAC-SHA2-256 truncated to a 128-bit value, matching the 16-byte IcvLength of
        /// HmacSha256_128.
        /// </summary>
        HmacSha2_256_128 = 12,
    }
}

namespace TordaRen.IpSec.Algos.Prf
{
    public enum PrfAlgorithm : ushort
    {
        /// <summary>
        /// PRF transform ID exposed by PrfHmacSha256 as its Algorithm constant.
        /// </summary>
        HmacSha2_256 = 5,
    }
}

namespace TordaRen.IpSec.Constants
{
    public static class AesConstants
    {
        /// <summary>
        /// AES block length in bytes for every key size; CBC IVs and padded CBC plaintext lengths
        /// follow it.
        /// </summary>
        public const int AesBlockSize = 16;
    }

    // Configuration payload CFG Types (RFC 7296 §3.15)
    internal enum CfgType : byte
    {
        /// <summary>
        /// CFG Type byte of a Configuration payload: a client sends a request and the peer answers
        /// with a reply.
        /// </summary>
        CfgRequest = 1,
        CfgReply = 2,
    }

    // Configuration Attribute Types for IKEv2 (RFC 7296 §3.15.1)
    internal enum CpAttrType : ushort
    {
        /// <summary>
        /// Attribute types listed in a CFG request to obtain an assigned IPv4 address and name
        /// servers.
        /// </summary>
        InternalIp4Address = 1,
        InternalIp4Dns = 3,
        InternalIp4Nbns = 4,
    }

    public enum EsnType : ushort
    {
        /// <summary>No Extended Sequence Numbers (ESN). Use 32-bit sequence numbers.</summary>
        No = 0,

        /// <summary>Extended Sequence Numbers (ESN). Use 64-bit sequence numbers.</summary>
        Yes = 1,
    }

    public enum ExchangeType : byte
    {
        /// <summary>
        /// Exchange Type byte in the IKE header; the last two run only over an already established
        /// IKE SA.
        /// </summary>
        IkeSaInit = 34,
        IkeAuth = 35,
        CreateChildSa = 36,
        Informational = 37,
    }

    public enum IdType : byte
    {
        /// <summary>
        /// ID Type byte of IDi/IDr payloads; it decides how the identification data that follows is
        /// encoded.
        /// </summary>
        Ipv4Address = 1,
        Fqdn = 2,
        Email = 3, // ID_RFC822_ADDR
        DerAsn1Dn = 9,
        KeyId = 11,
    }

    public enum IkeFinalAuthKeySource
    {
        EapMsk
    }

    /// <summary>
    /// Bit masks for the IKE header flags byte, combined with bitwise OR; for example, Initiator |
    /// Response gives 40 (0x28).
    /// </summary>
    [Flags]
    public enum IkeFlags : byte
    {
        None = 0,
        Initiator = 8,
        Version = 16,
        Response = 32,
    }

    /// <summary>
    /// IKE header version byte: major version 2 (high nibble), minor version 0.
    /// </summary>
    public static class IkeVersion
    {
        public const byte Value = 32;
    }

    /// <summary>
    /// Types below 16384 are errors and types from 16384 up are status notifications, so the
    /// numeric range alone tells the two apart.
    /// </summary>
    public enum NotifyType : ushort
    {
        // RFC 7296 §3.10
        NoProposalChosen = 14,
        InvalidKePayload = 17,
        AuthenticationFailed = 24,
        TemporaryFailure = 43,

        // RFC 7296 §3.10
        InitialContact = 16384,
        Cookie = 16390,

        RekeySa = 16393,

        // RFC 7296 §3.10
        NatDetectionSourceIp = 16388,
        NatDetectionDestinationIp = 16389,

        // RFC 7296
        HttpCertLookupSupported = 16392,

        // RFC 4555
        MobikeSupported = 16396,

        // RFC 5998 (EAP-only authentication)
        EapOnlyAuthentication = 16417,

        // RFC 7383
        Ikev2FragmentationSupported = 16430,

        // RFC 4555
        UpdateSaAddresses = 16400,
        Cookie2 = 16401,
    }

    public enum PayloadType : byte
    {
        /// <summary>
        /// Next Payload codes; None ends the payload chain.
        /// </summary>
        None = 0, // 0:  No Next Payload

        Sa = 33, // 33:  Security Association
        Ke = 34, // 34:  Key Exchange
        Idi = 35, // 35:  Identification - Initiator
        Idr = 36, // 36:  Identification - Responder
        Cert = 37, // 37:  Certificate
        CertReq = 38, // 38:  Certificate Request
        Auth = 39, // 39:  Authentication
        Nonce = 40, // 40:  Nonce
        Notify = 41, // 41:  Notify
        Delete = 42, // 42:  Delete
        VendorId = 43, // 43:  Vendor ID
        TrafficSelectorInitiator = 44, // 44:  Traffic Selector - Initiator
        TrafficSelectorResponder = 45, // 45:  Traffic Selector - Responder
        /// <summary>
        /// Sk wraps the encrypted payloads of a message, and Skf carries one fragment of such a
        /// message.
        /// </summary>
        Sk = 46, // 46:  Encrypted and Authenticated
        Config = 47, // 47:  Configuration
        Eap = 48, // 48:  Extensible Authentication
        Skf = 53, // 53 (SKF, RFC 7383): Encrypted and Authenticated Fragment
    }

    /// <summary>
    /// Protocol ID byte used in proposals and Delete payloads.
    /// </summary>
    public enum ProtocolId : byte
    {
        Ike = 1,
        Ah = 2,
        Esp = 3,
    }

    // SA Proposal + Transform layout (RFC 7296 §3.3.1-§3.3.2).
    internal static class SaProposalLayout
    {
        /// <summary>
        /// Proposal header: byte 0 is the more-or-last marker and bytes 2-3 the total length,
        /// followed by number, protocol, SPI size and transform count at offsets 4-7; the SPI
        /// follows at 8.
        /// </summary>
        public const int HeaderSize = 8;
        public const int LengthOffset = 2;
        public const int NumOffset = 4;
        public const int ProtoOffset = 5;
        public const int SpiSizeOffset = 6;
        public const int NTransformsOffset = 7;
        public const byte MoreFlag = 0x02;
        public const byte LastFlag = 0x00;
        public const int EspSpiSize = 4;
    }

    internal static class SaTransformLayout
    {
        /// <summary>
        /// Transform header: bytes 2-3 length, byte 4 type, bytes 6-7 ID, then an optional 4-byte
        /// attribute, so one attribute makes WithAttrMinSize (12) bytes.
        /// </summary>
        public const int HeaderSize = 8;
        public const int AttrSize = 4;
        public const int WithAttrMinSize = HeaderSize + AttrSize;
        public const int LengthOffset = 2;
        public const int TypeOffset = 4;
        public const int IdOffset = 6;
        public const int AttrTypeOffset = 8;
        public const int AttrValueOffset = 10;

        /// <summary>
        /// Transforms use 3 as the more marker, where proposals use 2.
        /// </summary>
        public const byte MoreFlag = 0x03;
        public const byte LastFlag = 0x00;
        /// <summary>
        /// The high bit selects the fixed-length TV format, so the value is the 2 bytes at
        /// AttrValueOffset; this gives 0x800E.
        /// </summary>
        public const ushort KeyLengthAttrType = 0x8000 | 14;
        public const ushort DefaultEncKeyBits = 128;
    }

    /// <summary>
    /// Transform Type byte at SaTransformLayout.TypeOffset; the ID enums above supply the transform
    /// ID for each type.
    /// </summary>
    public enum TransformType : byte
    {
        Encryption = 1,
        Prf = 2,
        Integrity = 3,
        DiffieHellman = 4,
        Esn = 5,
    }
}

// ============================================================
// EAP-MSCHAPv2 (RFC 2759, RFC 3748)
// ============================================================

namespace TordaRen.IpSec.Ike.Auth.EapMsChapV2
{
    /// <summary>
    /// Code byte of the EAP header.
    /// </summary>
    internal static class EapCode
    {
        public const byte Request = 1;
        public const byte Response = 2;
        public const byte Success = 3;
        public const byte Failure = 4;
    }

    internal static class EapType
    {
        public const byte Identity = 1;
        public const byte Nak = 3;
        public const byte MsChapV2 = 26;
    }

    /// <summary>
    /// OpCode byte that opens the MS-CHAPv2 data inside an EAP packet of type MsChapV2.
    /// </summary>
    internal static class MsChapV2Op
    {
        public const byte Challenge = 1;
        public const byte Response = 2;
        public const byte Success = 3;
        public const byte Failure = 4;
    }
}

// ============================================================
// Message + payload headers (RFC 7296 §3.1-§3.2)
// ============================================================

namespace TordaRen.IpSec.Ike.Message
{
    [Flags]
    public enum IkePayloadFlags : byte
    {
        None = 0x00,
        /// <summary>
        /// Critical bit of the generic payload header; when it is set on an unrecognised payload,
        /// the receiver must reject the message instead of skipping the payload.
        /// </summary>
        Critical = 0x80,
    }
}

namespace TordaRen.IpSec.Ike.Payloads
{
    internal enum AuthMethod : byte
    {
        /// <summary>
        /// Auth Method byte of the AUTH payload.
        /// </summary>
        SharedKeyMic = 2,
    }
}
