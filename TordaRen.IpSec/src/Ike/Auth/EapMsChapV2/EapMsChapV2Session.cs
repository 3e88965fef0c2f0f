/*
 * Drives the client side of an EAP exchange that accepts only MSCHAPv2. Process reads the code and
 * identifier of each server packet. It answers Identity with the username, refuses other methods
 * with a Nak, and passes MSCHAPv2 Challenge and Success requests to a shared MsChapV2Handshake,
 * which holds the handshake state and builds those replies. EAP Success ends the exchange once the
 * MSK is derived, and failures from either layer are thrown.
 */
using System.IO;
using System.Text;
using System.Security.Authentication;

namespace TordaRen.IpSec.Ike.Auth.EapMsChapV2;

public sealed class EapMsChapV2Session(string username, string password)
{
    private const byte EAP_REQUEST = 1;
    private const byte EAP_SUCCESS = 3;
    private const byte EAP_FAILURE = 4;
    private const byte EAP_TYPE_IDENTITY = 1;
    private const byte EAP_TYPE_NAK = 3;
    private const byte EAP_TYPE_MSCHAPV2 = 26;
    private const int MSCHAP_OFFSET = 4;
    private const int MSCHAP_MIN_SIZE = 2;
    private const byte MSCHAP_OPCODE_CHALLENGE = 1;
    private const byte MSCHAP_OPCODE_SUCCESS = 3;
    private const byte MSCHAP_OPCODE_FAILURE = 4;

    private readonly MsChapV2Handshake _handshake = new MsChapV2Handshake(username, password);

    // MSK derived by the MSCHAPv2 handshake.
    public byte[] Msk => _handshake.Msk;

    // Ensures the MSK is derived.
    public void EnsureMskDerived() => _handshake.EnsureMskDerived();

    // Processes a single EAP packet from the server, returns a packet for replying.
    // Returns null if no reply is needed (EAP Success).
    public byte[]? Process(ReadOnlySpan<byte> eapPacket)
    {
        // An EAP header needs code, identifier and two length bytes. Shorter input yields null, as
        // does any code other than Request, Success or Failure, and callers treat null as nothing
        // to send.
        if (eapPacket.Length < 4) 
            return null;
        
        byte code = eapPacket[0];
        byte eapId = eapPacket[1];
        
        return code switch
        {
            EAP_REQUEST => ProcessRequest(eapId, eapPacket),
            EAP_SUCCESS => ProcessSuccess(),
            EAP_FAILURE => throw new AuthenticationException("EAP-Failure received: server rejected EAP-MSCHAPv2 authentication"),
            _ => null,
        };
    }

    private byte[]? ProcessRequest(byte id, ReadOnlySpan<byte> eap)
    {
        // Byte 4 is the method type. A Request without it is answered with a Nak instead of an
        // exception.
        if (eap.Length < 5) 
            return BuildEapNak(id);
        
        byte type = eap[MSCHAP_OFFSET];
        return type switch
        {
            EAP_TYPE_IDENTITY => BuildIdentityResponse(id),
            EAP_TYPE_MSCHAPV2 => ProcessMsChapV2Request(id, eap.Slice(MSCHAP_OFFSET)),
            _ => BuildEapNak(id),
        };
    }

    private byte[] ProcessMsChapV2Request(byte id, ReadOnlySpan<byte> data)
    {
        // The slice starts at the type byte, so data[0] is 26 and data[1] is the MSCHAPv2 OpCode.
        // Both bytes must be present.
        if (data.Length < MSCHAP_MIN_SIZE)
            throw new InvalidDataException("MSCHAPv2 request too short");
        
        byte msOpCode = data[1];
        return msOpCode switch
        {
            MSCHAP_OPCODE_CHALLENGE => _handshake.BuildChallengeResponse(id, data),
            MSCHAP_OPCODE_SUCCESS => _handshake.BuildSuccessResponse(id, data),
            MSCHAP_OPCODE_FAILURE => throw new AuthenticationException("MSCHAPv2 Failure from server"),
            _ => throw new InvalidDataException($"Unknown MSCHAPv2 OpCode {msOpCode}"),
        };
    }

    private byte[] BuildIdentityResponse(byte eapId)
    {
        // The body is one type byte followed by the UTF-8 username. For username "ab" it is 3
        // bytes: 1, then 'a' and 'b'.
        var identity = new byte[1 + Encoding.UTF8.GetByteCount(username)];
        identity[0] = EAP_TYPE_IDENTITY;
        Encoding.UTF8.GetBytes(username.AsSpan(), identity.AsSpan(1)); // zero-alloc
        return MsChapV2Handshake.BuildEapResponse(eapId, identity);
    }

    private static byte[] BuildEapNak(byte eapId)
    {
        // The Nak proposes MSCHAPv2 as the wanted method and echoes the request identifier.
        return MsChapV2Handshake.BuildEapResponse(eapId, [EAP_TYPE_NAK, EAP_TYPE_MSCHAPV2]);
    }

    // Server's EAP-Success ends the EAP exchange: make sure the MSK is derived
    // and send no reply. The final IKE_AUTH is sent by the caller.
    private byte[]? ProcessSuccess()
    {
        EnsureMskDerived();
        return null;
    }
}
