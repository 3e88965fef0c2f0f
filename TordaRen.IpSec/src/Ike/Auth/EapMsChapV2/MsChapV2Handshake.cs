/*
 * Runs the client side of MSCHAPv2 inside EAP. BuildChallengeResponse parses the server challenge,
 * makes a random peer challenge, hashes the password with MD4, computes the NT response and
 * returns an EAP Response; it keeps both challenges, the NT hash and the NT response in fields.
 * BuildSuccessResponse depends on that state: it checks the server's S= authenticator response,
 * derives the MSK and acknowledges. EnsureMskDerived derives the MSK from the same state when the
 * Success step did not run, and Msk stays empty until one of these two does.
 */
using System.Buffers.Binary;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using TordaRen.IpSec.Ike.Auth.Keys;

namespace TordaRen.IpSec.Ike.Auth.EapMsChapV2;

/// <summary>
/// Client-side MSCHAPv2 EAP handshake. Consumes a parsed MSCHAPv2 Challenge / Success
/// payload, builds the matching EAP reply, and derives the MSK once the server's Success
/// authenticator response verifies.
/// </summary>
internal sealed class MsChapV2Handshake
{
    internal const int HeaderSize = 2;
    internal const int EapHeaderSize = 4; // Code, Identifier and the 2-byte Length
    private const int ChallengeHeaderSize = 6;
    private const int SuccessHeaderSize = 5;
    private const int PeerChallengeSize = 16;
    private const int ResponseReservedSize = 8;
    /// <summary>
    /// 16 + 8 + 24 + 1 = 49 bytes: peer challenge, reserved bytes, NT response and the Flags byte.
    /// </summary>
    private const int ResponseValueSize = PeerChallengeSize + ResponseReservedSize + MsChapV2Crypto.NtResponseSize + 1; // trailing Flags byte
    private const int AuthResponsePrefixLen = 2; // "S=" before the 40-hex-char authenticator response
    private const int AuthResponseHexLen = 40;

    private readonly string _username;
    private readonly string _password;

    /// <summary>
    /// Empty arrays mean "not computed yet"; the Length == 0 checks in EnsureMskDerived and
    /// BuildSuccessResponse rely on this.
    /// </summary>
    private byte[] _peerChallenge;
    private byte[] _serverChallenge;
    private byte[] _ntResponse;
    private byte[] _ntHash;
    private byte[] _msk;

    public MsChapV2Handshake(string username, string password)
    {
        _username = username;
        _password = password;
        _peerChallenge = [];
        _serverChallenge = [];
        _ntResponse = [];
        _ntHash = [];
        _msk = [];
    }

    internal byte[] Msk => _msk;

    /// <summary>
    /// Ensures the MSK is derived even when the Success authenticator step did not run,
    /// using the values computed by BuildChallengeResponse.
    /// </summary>
    internal void EnsureMskDerived()
    {
        // Returns early when BuildSuccessResponse already derived the key, so a second call
        // changes nothing.
        if (_msk.Length != 0)
            return;

        if (_ntHash.Length == 0 || _ntResponse.Length == 0)
            throw new AuthenticationException("EAP-Success received before MSCHAPv2 challenge/response completed — cannot derive MSK");

        _msk = MsChapV2Crypto.DeriveMsk(_ntHash, _ntResponse);
    }

    internal byte[] BuildChallengeResponse(byte eapId, ReadOnlySpan<byte> data)
    {
        if (data.Length < ChallengeHeaderSize)
            throw new InvalidDataException("MSCHAPv2 Challenge too short");

        // The data starts at the EAP Type byte, with the same layout BuildMsChapResponseBody
        // writes: byte 2 is the MSCHAPv2 identifier and byte 5 the value size.
        var msChapId = data[2];
        var valueLen = data[5];

        if (data.Length < ChallengeHeaderSize + valueLen)
            throw new InvalidDataException("MSCHAPv2 Challenge value truncated");

        // The slice length reduces to valueLen; with valueLen 16, bytes 6 to 21 are taken and any
        // trailing name is ignored.
        _serverChallenge = data.Slice(ChallengeHeaderSize, ChallengeHeaderSize + valueLen - ChallengeHeaderSize).ToArray();

        Span<byte> responseValue = stackalloc byte[ResponseValueSize];
        // Only the peer challenge (offset 0) and the NT response (offset 24) are written here; the
        // reserved bytes and Flags byte are not set.
        ComputeNtCredentials(responseValue);

        // The rented buffer is released when the method returns, which is safe here because
        // BuildEapResponse copies msBody into a new array first.
        using var msBodyBuf = BuildMsChapResponseBody(msChapId, responseValue, out var msBody);
        return BuildEapResponse(eapId, msBody);
    }

    private void ComputeNtCredentials(Span<byte> responseValue)
    {
        _peerChallenge = RandomNumberGenerator.GetBytes(PeerChallengeSize);

        // The NT hash is 16 bytes, the same as PeerChallengeSize, and it is kept for the
        // authenticator check and for MSK derivation.
        _ntHash = new byte[PeerChallengeSize];
        var passwordUnicodeBytes = Encoding.Unicode.GetByteCount(_password);
        Span<byte> passwordUnicode = passwordUnicodeBytes <= 512 ? stackalloc byte[passwordUnicodeBytes] : new byte[passwordUnicodeBytes];
        Encoding.Unicode.GetBytes(_password.AsSpan(), passwordUnicode);
        Md4.Hash(passwordUnicode, _ntHash);

        Span<byte> challengeHash = stackalloc byte[PeerChallengeSize / 2];
        MsChapV2Crypto.ChallengeHash(_peerChallenge, _serverChallenge, _username, challengeHash);

        _ntResponse = MsChapV2Crypto.ChallengeResponse(_ntHash, challengeHash);

        _peerChallenge.CopyTo(responseValue);
        _ntResponse.CopyTo(responseValue[(PeerChallengeSize + ResponseReservedSize)..]);
    }

    private RentedArray<byte> BuildMsChapResponseBody(byte msChapId, ReadOnlySpan<byte> responseValue, out Span<byte> msBody)
    {
        var usernameBytes = Encoding.ASCII.GetByteCount(_username);
        var totalLen = ChallengeHeaderSize + ResponseValueSize + usernameBytes;

        var buf = RentedArray<byte>.Create(totalLen, out msBody);
        var offset = 0;

        msBody[offset++] = EapType.MsChapV2;
        msBody[offset++] = MsChapV2Op.Response;
        msBody[offset++] = msChapId;
        // The length covers everything after the Type byte; for the user name "bob", totalLen is 6
        // + 49 + 3 = 58, so the field holds 57.
        BinaryPrimitives.WriteUInt16BigEndian(msBody[offset..], (ushort)(totalLen - 1));
        offset += HeaderSize;
        msBody[offset++] = ResponseValueSize;
        responseValue.CopyTo(msBody[offset..]);
        offset += ResponseValueSize;
        Encoding.ASCII.GetBytes(_username.AsSpan(), msBody[offset..]);

        return buf;
    }

    internal byte[] BuildSuccessResponse(byte eapId, ReadOnlySpan<byte> data)
    {
        if (_ntHash.Length == 0 || _ntResponse.Length == 0)
            throw new AuthenticationException("MSCHAPv2 Success received before Challenge/Response completed — server authentication cannot be verified");

        if (data.Length < SuccessHeaderSize)
            throw new AuthenticationException("MSCHAPv2 Success message too short to contain authenticator response");

        // Skips the 5 header bytes; in a message such as "S=<40 hex> M=...", only the 40
        // characters after "S=" are compared.
        var message = Encoding.ASCII.GetString(data[SuccessHeaderSize..]).Trim();
        if (!message.StartsWith("S=", StringComparison.OrdinalIgnoreCase) || message.Length < AuthResponsePrefixLen + AuthResponseHexLen)
            throw new AuthenticationException("MSCHAPv2 Success message missing or malformed authenticator response (S= field)");

        var receivedHex = message.AsSpan(AuthResponsePrefixLen, AuthResponseHexLen);
        var expectedHex = MsChapV2Crypto.GenerateAuthenticatorResponse(_ntHash, _ntResponse, _peerChallenge, _serverChallenge, _username);

        // Both hex strings decode to 20 bytes for a fixed-time comparison; non-hex received
        // characters make FromHexString throw a FormatException.
        if (!CryptographicOperations.FixedTimeEquals(Convert.FromHexString(receivedHex), Convert.FromHexString(expectedHex)))
            throw new AuthenticationException("MSCHAPv2 authenticator verification failed — server authenticator response does not match");

        // The MSK is derived only after the server has proven it knows the password hash.
        _msk = MsChapV2Crypto.DeriveMsk(_ntHash, _ntResponse);

        return BuildEapResponse(eapId, [EapType.MsChapV2, MsChapV2Op.Success]);
    }

    internal static byte[] BuildEapResponse(byte id, ReadOnlySpan<byte> typeAndData)
    {
        var total = EapHeaderSize + typeAndData.Length;
        var packet = new byte[total];
        packet[0] = EapCode.Response;
        packet[1] = id;
        // The length at offset 2 counts the whole packet, including the 4-byte header; the Success
        // acknowledgement gives 6.
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(EapHeaderSize / 2), (ushort)total);
        typeAndData.CopyTo(packet.AsSpan(EapHeaderSize));
        return packet;
    }
}
