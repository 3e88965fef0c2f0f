using System.Security.Cryptography;
using System.Text;
using TordaRen.IpSec.Algos;

namespace TordaRen.IpSec.Ike.Auth.EapMsChapV2;

/// <summary>
/// Cryptographic primitives for MSCHAPv2: DES-based challenge response (RFC 2759),
/// MD4 NT hash, and MPPE master/session key derivation (RFC 3079).
/// </summary>
internal static class MsChapV2Crypto
{
    // SHSpad length
    internal const int SHSpadSize = 40;

    /// <summary>Challenge hash output length</summary>
    internal const int ChallengeHashSize = 8;

    /// <summary>DES key size</summary>
    internal const int DesKeySize = 7;

    /// <summary>DES block size</summary>
    internal const int DesBlockSize = 8;

    /// <summary>NT hash output length (MD4)</summary>
    internal const int NtHashSize = 16;

    /// <summary>NT hash padded to 3 DES keys</summary>
    internal const int NtHashPaddedSize = 21;

    /// <summary>Number of DES operations in NT challenge response</summary>
    internal const int NtResponseSize = 24;

    /// <summary>Master key size (RFC 3079)</summary>
    internal const int MasterKeySize = 16;

    /// <summary>Session key size (RFC 3079)</summary>
    internal const int SessionKeySize = 16;

    /// <summary>Send + receive MSK size</summary>
    internal const int MskSize = 64;

    // RFC 3079 master/asymmetric key magic strings and key pads:
    // SHSpad1 (40 zero bytes) / SHSpad2 (40 x 0xF2).
    internal static readonly byte[] Magic1 = "This is the MPPE Master Key"u8.ToArray();
    internal static readonly byte[] Magic2 = "On the client side, this is the send key; on the server side, it is the receive key."u8.ToArray();
    internal static readonly byte[] Magic3 = "On the client side, this is the receive key; on the server side, it is the send key."u8.ToArray();

    internal static readonly byte[] SHSpad1 = new byte[SHSpadSize]; // 40 zero bytes
    internal static readonly byte[] SHSpad2 = Enumerable.Repeat((byte)0xF2, SHSpadSize).ToArray();

    // RFC 2759 authenticator response constants, used for the server-authenticity check
    // in the Success handling.
    internal static readonly byte[] AuthMagic1 = "Magic server to client signing constant"u8.ToArray();
    internal static readonly byte[] AuthMagic2 = "Pad to make it do more than one iteration"u8.ToArray();

    /// <summary>
    /// Computes the challenge hash (SHA-1 over peer challenge, server challenge and user name)
    /// and writes the first 8 bytes into <paramref name="destination"/>.
    /// </summary>
    internal static void ChallengeHash(ReadOnlySpan<byte> peer, ReadOnlySpan<byte> server, string username, Span<byte> destination)
    {
        // ASCII encoding turns non-ASCII characters into '?', so the byte count equals the
        // character count.
        var usernameBytes = Encoding.ASCII.GetByteCount(username);
        var scratchLen = peer.Length + server.Length + usernameBytes;
        // Small buffers go on the stack; larger user names fall back to the heap.
        Span<byte> garbage = scratchLen <= 512 ? stackalloc byte[scratchLen] : new byte[scratchLen];
        peer.CopyTo(garbage);
        server.CopyTo(garbage[peer.Length..]);
        Encoding.ASCII.GetBytes(username.AsSpan(), garbage[(peer.Length + server.Length)..]);

        Span<byte> hash = stackalloc byte[20];
        Sha1.GetHash(garbage, hash);
        // Only the first 8 of the 20 SHA-1 bytes form the challenge; destination must hold at
        // least 8.
        ReadOnlySpan<byte> challenge = hash[..ChallengeHashSize];
        challenge.CopyTo(destination);
    }

    /// <summary>
    /// Computes the 24-byte NT challenge response. Uses single DES via
    /// CipherMode.ECB / PaddingMode.None to encrypt the 8-byte challenge under each 7-byte slice
    /// of the 21-byte NT hash (MD4-hashed password, null-padded).
    /// </summary>
    internal static byte[] ChallengeResponse(ReadOnlySpan<byte> ntHash, ReadOnlySpan<byte> challengeHash)
    {
        // The stack buffer starts zeroed, so the 16-byte hash gains 5 zero bytes, giving three
        // 7-byte DES keys.
        Span<byte> passHash = stackalloc byte[NtHashPaddedSize];
        ntHash.CopyTo(passHash);

        var retVal = new byte[NtResponseSize];

        using var des = DES.Create();
        DesEncryptBlock(des, challengeHash, passHash[..DesKeySize]).CopyTo(retVal.AsSpan());
        DesEncryptBlock(des, challengeHash, passHash.Slice(DesKeySize, DesKeySize)).CopyTo(retVal.AsSpan(DesBlockSize));
        // Third key is bytes 14-20: two hash bytes followed by five zero bytes.
        DesEncryptBlock(des, challengeHash, passHash[(DesKeySize * 2)..]).CopyTo(retVal.AsSpan(DesBlockSize * 2));

        return retVal;
    }

    /// <summary>
    /// Reconfigures the shared DES instance on each call; only the first 8 bytes of data are
    /// encrypted.
    /// </summary>
    internal static byte[] DesEncryptBlock(DES des, ReadOnlySpan<byte> data, ReadOnlySpan<byte> key7)
    {
        des.Key = ExpandDesKey(key7);
        des.Mode = CipherMode.ECB;
        des.Padding = PaddingMode.None;
        using var transform = des.CreateEncryptor();

        return transform.TransformFinalBlock(data.ToArray(), 0, DesBlockSize);
    }

    /// <summary>
    /// Expands a 7-byte (56-bit) key into an 8-byte DES key: each output byte carries 7 key bits
    /// in bit positions 1-7, the low (parity) bit is left zero.
    /// </summary>
    internal static byte[] ExpandDesKey(ReadOnlySpan<byte> key7)
    {
        var key = new byte[DesBlockSize];

        // Splits 56 bits into eight 7-bit groups, most significant first; the shift loop below
        // moves each group into bits 1-7.
        key[0] = (byte)(key7[0] >> 1);
        key[1] = (byte)(((key7[0] & 1) << 6) | (key7[1] >> 2));
        key[2] = (byte)(((key7[1] & 3) << 5) | (key7[2] >> 3));
        key[3] = (byte)(((key7[2] & 7) << 4) | (key7[3] >> 4));
        key[4] = (byte)(((key7[3] & 15) << 3) | (key7[4] >> 5));
        key[5] = (byte)(((key7[4] & 31) << 2) | (key7[5] >> 6));
        key[6] = (byte)(((key7[5] & 63) << 1) | (key7[6] >> 7));
        key[7] = (byte)(key7[6] & 127);

        for (var i = 0; i < DesBlockSize; i++)
            key[i] <<= 1;

        return key;
    }

    /// <summary>
    /// Computes the expected authenticator response (RFC 2759 GenerateAuthenticatorResponse)
    /// as an uppercase hex string, used to verify the server's Success message.
    /// </summary>
    internal static string GenerateAuthenticatorResponse(
        ReadOnlySpan<byte> ntHash,
        ReadOnlySpan<byte> ntResponse,
        ReadOnlySpan<byte> peerChallenge,
        ReadOnlySpan<byte> serverChallenge,
        string userName)
    {
        // 16 bytes: hashing the 16-byte NT hash again yields the password hash hash.
        Span<byte> pwHash = stackalloc byte[ChallengeHashSize * 2]; // NtHashSize (16)
        Md4.Hash(ntHash, pwHash);

        Span<byte> hash = stackalloc byte[20];
        var md1Len = pwHash.Length + ntResponse.Length + AuthMagic1.Length;
        Span<byte> md1 = md1Len <= 512 ? stackalloc byte[md1Len] : new byte[md1Len];
        // SHA-1 over password hash hash, the 24-byte NT response, then the first magic string;
        // order matters.
        ByteUtils.ConcatTo(pwHash, ntResponse, AuthMagic1, md1);
        Sha1.GetHash(md1, hash);

        Span<byte> challengeHash = stackalloc byte[ChallengeHashSize];
        ChallengeHash(peerChallenge, serverChallenge, userName, challengeHash);

        Span<byte> digest = stackalloc byte[20];
        var md2Len = hash.Length + challengeHash.Length + AuthMagic2.Length;
        Span<byte> md2 = md2Len <= 512 ? stackalloc byte[md2Len] : new byte[md2Len];
        ByteUtils.ConcatTo(hash, challengeHash, AuthMagic2, md2);
        Sha1.GetHash(md2, digest);

        // Uppercase hex, 40 characters; callers compare decoded bytes, so letter case in the
        // server reply does not matter.
        return Convert.ToHexString(digest);
    }

    /// <summary>
    /// Derives the 64-byte MSK from a successful MSCHAPv2 exchange: the master key is derived
    /// from the password hash hash and the NT response, then the send and receive keys
    /// (16 bytes each) fill the first 32 bytes; the remaining bytes stay zero.
    /// </summary>
    internal static byte[] DeriveMsk(byte[] ntHash, byte[] ntResponse)
    {
        Span<byte> passHash2 = stackalloc byte[ChallengeHashSize * 2];
        Md4.Hash(ntHash, passHash2);

        Span<byte> hash = stackalloc byte[20];
        var md1Len = passHash2.Length + ntResponse.Length + Magic1.Length;
        Span<byte> md1 = md1Len <= 512 ? stackalloc byte[md1Len] : new byte[md1Len];
        ByteUtils.ConcatTo(passHash2, ntResponse, Magic1, md1);
        Sha1.GetHash(md1, hash);

        // Master key is the first 16 of 20 SHA-1 bytes.
        var masterKey = hash[..MasterKeySize];

        var tmpLen = masterKey.Length + SHSpad1.Length + Magic2.Length + SHSpad2.Length;
        // Both key derivations have the same total length because Magic2 and Magic3 are the same
        // size, so one buffer is reused.
        Span<byte> tmp = tmpLen <= 512 ? stackalloc byte[tmpLen] : new byte[tmpLen];
        Span<byte> sendTmp = stackalloc byte[20];
        ByteUtils.ConcatTo(masterKey, SHSpad1, Magic2, SHSpad2, tmp);
        Sha1.GetHash(tmp, sendTmp);
        var sendKey = sendTmp[..MasterKeySize];

        Span<byte> sha1_digest = stackalloc byte[20];
        // Overwrites tmp fully; sendKey reads sendTmp, not tmp, so it stays valid.
        ByteUtils.ConcatTo(masterKey, SHSpad1, Magic3, SHSpad2, tmp);
        Sha1.GetHash(tmp, sha1_digest);
        var receiveKey = sha1_digest[..MasterKeySize];

        // Bytes 32-63 stay zero.
        var msk = new byte[MskSize];
        sendKey.CopyTo(msk.AsSpan());
        receiveKey.CopyTo(msk.AsSpan(SessionKeySize));

        return msk;
    }
}
