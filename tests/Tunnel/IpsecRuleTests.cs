using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using TordaRen.IpSec.Algos.Prf;
using TordaRen.IpSec.Constants;
using TordaRen.IpSec.Esp;
using TordaRen.IpSec.Ike.Auth.EapMsChapV2;
using TordaRen.IpSec.Ike.Auth.Keys;
using TordaRen.IpSec.Ike.Payloads;
using Xunit;

namespace TordaRen.Tests.Tunnel;

public class IpsecRuleTests
{
    [Fact]
    public void Md4_matches_the_RFC_1320_test_suite()
    {
        Assert.Equal("31D6CFE0D16AE931B73C59D7E0C089C0", Md4Hex(""));
        Assert.Equal("A448017AAF21D8525FC10AE87AA6729D", Md4Hex("abc"));
        Assert.Equal("D9130A8164549FE818874806E1C7014B", Md4Hex("message digest"));
        Assert.Equal("E33B4DDC9C38F2199C3E7B164FCC0536", Md4Hex("12345678901234567890123456789012345678901234567890123456789012345678901234567890"));

        static string Md4Hex(string text)
        {
            var hash = new byte[16];
            Md4.Hash(Encoding.ASCII.GetBytes(text), hash);
            return Convert.ToHexString(hash);
        }
    }

    [Fact]
    public void MsChapV2_matches_RFC_2759_and_the_MSK_starts_with_the_RFC_3079_send_key()
    {
        // RFC 2759 §9.2
        var authenticatorChallenge = Convert.FromHexString("5B5D7C7D7B3F2F3E3C2C602132262628");
        var peerChallenge = Convert.FromHexString("21402324255E262A28295F2B3A337C7E");
        var ntHash = new byte[16];
        Md4.Hash(Encoding.Unicode.GetBytes("clientPass"), ntHash);
        Assert.Equal("44EBBA8D5312B8D611474411F56989AE", Convert.ToHexString(ntHash));

        var challengeHash = new byte[8];
        MsChapV2Crypto.ChallengeHash(peerChallenge, authenticatorChallenge, "User", challengeHash);
        Assert.Equal("D02E4386BCE91226", Convert.ToHexString(challengeHash));

        var ntResponse = MsChapV2Crypto.ChallengeResponse(ntHash, challengeHash);
        Assert.Equal("82309ECD8D708B5EA08FAA3981CD83544233114A3D85D6DF", Convert.ToHexString(ntResponse));

        Assert.Equal("407A5589115FD0D6209F510FE9C04566932CDA56",
            MsChapV2Crypto.GenerateAuthenticatorResponse(ntHash, ntResponse, peerChallenge, authenticatorChallenge, "User"));

        // RFC 3079 §3.5.3: the server's 128-bit send start key is the client's receive key, the MSK's second 16 bytes;
        // the last 32 are zero.
        var msk = MsChapV2Crypto.DeriveMsk(ntHash, ntResponse);
        Assert.Equal("8B7CDC149B993A1BA118CB153F56DCCB", Convert.ToHexString(msk, 16, 16));
        Assert.Equal(new byte[32], msk[32..]);
    }

    [Fact]
    public void PrfPlus_chains_each_block_with_the_previous_one_and_a_counter()
    {
        var key = RandomNumberGenerator.GetBytes(32);
        var seed = RandomNumberGenerator.GetBytes(48);
        var output = new byte[80];

        PrfHmacSha256.PrfPlus(key, seed, output);

        // RFC 7296 §2.13: T1 = prf(K, S | 0x01), Tn = prf(K, Tn-1 | S | n)
        var t1 = HMACSHA256.HashData(key, (byte[])[.. seed, 1]);
        var t2 = HMACSHA256.HashData(key, (byte[])[.. t1, .. seed, 2]);
        var t3 = HMACSHA256.HashData(key, (byte[])[.. t2, .. seed, 3]);
        Assert.Equal([.. t1, .. t2, .. t3[..16]], output);
    }

    [Fact]
    public void Fragments_reassemble_in_number_order_whatever_order_they_arrive_in()
    {
        var accumulator = new IkeFragmentAccumulator();
        accumulator.Add(Fragment(3, PayloadType.None, "ccc"));
        accumulator.Add(Fragment(1, PayloadType.Eap, "aaa"));
        Assert.False(accumulator.IsComplete);
        Assert.Throws<InvalidDataException>(() => accumulator.Reassemble());

        accumulator.Add(Fragment(3, PayloadType.None, "ccc"));
        Assert.False(accumulator.IsComplete);
        accumulator.Add(Fragment(2, PayloadType.None, "bb"));
        Assert.True(accumulator.IsComplete);

        var (plaintext, firstType) = accumulator.Reassemble();
        Assert.Equal("aaabbccc", Encoding.ASCII.GetString(plaintext));
        Assert.Equal(PayloadType.Eap, firstType);

        static SkfFragmentPayload Fragment(ushort number, PayloadType next, string text) =>
            new(SkfHeaderPayload.Create(next, 0, number, 3), Encoding.ASCII.GetBytes(text));
    }

    [Fact]
    public void Esp_accepts_each_sequence_number_once_within_the_64_packet_window()
    {
        var (sender, receiver) = Pair(gcm: false);
        var frames = Enumerable.Range(1, 70).Select(i => sender.Encrypt(new byte[] { 0x45, (byte)i, 0, 20 })).ToArray();

        Assert.NotNull(receiver.Decrypt(frames[69]));  // seq 70
        Assert.Null(receiver.Decrypt(frames[4]));      // seq 5: 65 behind, outside the window
        Assert.NotNull(receiver.Decrypt(frames[9]));   // seq 10: late but inside the window
        Assert.Null(receiver.Decrypt(frames[9]));      // replayed
        Assert.Null(receiver.Decrypt(frames[69]));     // replayed
        Assert.NotNull(receiver.Decrypt(frames[68]));  // seq 69
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Esp_round_trips_a_packet_and_refuses_one_altered_in_transit(bool gcm)
    {
        var (sender, receiver) = Pair(gcm);
        var packet = Encoding.ASCII.GetBytes("E-an-inner-ipv4-packet-of-37-bytes...");

        var frame = sender.Encrypt(packet);
        var altered = frame.ToArray();
        altered[^20] ^= 0x40;

        Assert.Null(receiver.Decrypt(altered));
        Assert.Equal(packet, receiver.Decrypt(frame));
    }

    private static (EspSession Sender, EspSession Receiver) Pair(bool gcm)
    {
        byte[] spiA = [1, 2, 3, 4], spiB = [5, 6, 7, 8];
        var encAb = RandomNumberGenerator.GetBytes(gcm ? 32 : 16);
        var encBa = RandomNumberGenerator.GetBytes(gcm ? 32 : 16);
        var extraAb = RandomNumberGenerator.GetBytes(gcm ? 4 : 32);
        var extraBa = RandomNumberGenerator.GetBytes(gcm ? 4 : 32);

        ChildSaKeys Keys(byte[] local, byte[] remote, byte[] encOut, byte[] encIn, byte[] extraOut, byte[] extraIn) => gcm
            ? new GcmChildSaKeys { LocalSpi = local, RemoteSpi = remote, EncKeyOut = encOut, EncKeyIn = encIn, SaltOut = extraOut, SaltIn = extraIn }
            : new CbcChildSaKeys { LocalSpi = local, RemoteSpi = remote, EncKeyOut = encOut, EncKeyIn = encIn, IntegKeyOut = extraOut, IntegKeyIn = extraIn };

        return (EspSession.Create(Keys(spiA, spiB, encAb, encBa, extraAb, extraBa), NullLogger.Instance),
                EspSession.Create(Keys(spiB, spiA, encBa, encAb, extraBa, extraAb), NullLogger.Instance));
    }
}
