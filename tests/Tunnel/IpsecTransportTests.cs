using System.Buffers.Binary;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging.Abstractions;
using TordaRen.Tunnel.Abstract;
using TordaRen.Tunnel.Ipsec;
using TordaRen.Wintun;
using Xunit;

namespace TordaRen.Tests.Tunnel;

/// <summary>
/// The IPsec transport against a real IKEv2 responder, as TunnelEngine drives it: the configuration creates
/// the transport, adapter packets go out through SendAsync and come back from ReceiveAsync.
/// </summary>
[Collection(StrongSwanCollection.Name)]
public sealed class IpsecTransportTests : IDisposable
{
    private readonly StrongSwan _server = new();

    public void Dispose() => _server.Dispose();

    private static IpsecTunnelConfiguration Configuration(string password) => new()
    {
        ServerHost = "localhost",
        ServerResolvedIp = IPAddress.Loopback,
        AdapterName = "TordaRen",
        LocalIdentity = StrongSwan.User,
        EapPassword = password,
        CaCertificate = X509Certificate2.CreateFromPem(File.ReadAllText(StrongSwan.CaCertificatePath()))
    };

    [Theory]
    [InlineData("aes128-sha256")]
    [InlineData("aes256gcm16")]
    public async Task Connects_gets_address_and_dns_and_carries_an_echo_both_ways_through_esp(string espProposals)
    {
        _server.Start(espProposals);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));

        await using var transport = await Configuration(StrongSwan.Password).CreateTransport(NullLoggerFactory.Instance, timeout.Token);

        Assert.Equal(IPAddress.Parse("10.99.0.1"), transport.AssignedIp);
        Assert.Equal(IPAddress.Parse("10.99.0.53"), transport.DnsServer);

        var echo = IcmpEcho(transport.AssignedIp, transport.DnsServer, sequence: 7);
        await SendAsAdapterPacket(transport, echo, timeout.Token);

        var reply = await transport.ReceiveAsync(timeout.Token);
        Assert.Equal(0, reply.Span[20]);                                            // ICMP echo reply
        Assert.Equal(transport.DnsServer, new IPAddress(reply.Span.Slice(12, 4)));  // from the server's inner address
        Assert.Equal(transport.AssignedIp, new IPAddress(reply.Span.Slice(16, 4))); // to us
        Assert.Equal(7, BinaryPrimitives.ReadUInt16BigEndian(reply.Span[26..]));
    }

    [Fact]
    public async Task A_wrong_password_ends_in_an_authentication_error()
    {
        _server.Start("aes128-sha256");
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));

        await Assert.ThrowsAsync<AuthenticationException>(() =>
            Configuration("not-the-password").CreateTransport(NullLoggerFactory.Instance, timeout.Token));
    }

    /// <summary>Hands the packet to the transport the way the adapter's receive ring does.</summary>
    private static unsafe Task SendAsAdapterPacket(ITunnelTransport transport, byte[] packet, CancellationToken ct)
    {
        var pinned = GCHandle.Alloc(packet, GCHandleType.Pinned);
        var handle = new SafePacketHandle(IntPtr.Zero, (byte*)pinned.AddrOfPinnedObject(), (uint)packet.Length);
        try
        {
            return transport.SendAsync(handle, ct).ContinueWith(t =>
            {
                // The ring slot belongs to Wintun, which is not here: the handle is dropped without release.
                handle.SetHandleAsInvalid();
                pinned.Free();
                return t;
            }, TaskScheduler.Default).Unwrap();
        }
        catch
        {
            handle.SetHandleAsInvalid();
            pinned.Free();
            throw;
        }
    }

    private static byte[] IcmpEcho(IPAddress source, IPAddress destination, ushort sequence)
    {
        var packet = new byte[20 + 8 + 16];
        packet[0] = 0x45;
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
        packet[8] = 64;
        packet[9] = 1;
        source.GetAddressBytes().CopyTo(packet, 12);
        destination.GetAddressBytes().CopyTo(packet, 16);
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(10), Checksum(packet.AsSpan(0, 20)));

        packet[20] = 8;
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(24), 0x7472);
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(26), sequence);
        "tordaren-echo-16"u8.CopyTo(packet.AsSpan(28));
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(22), Checksum(packet.AsSpan(20)));
        return packet;
    }

    private static ushort Checksum(ReadOnlySpan<byte> data)
    {
        uint sum = 0;
        for (var i = 0; i + 1 < data.Length; i += 2)
            sum += BinaryPrimitives.ReadUInt16BigEndian(data[i..]);
        if (data.Length % 2 == 1)
            sum += (uint)data[^1] << 8;
        while (sum >> 16 != 0)
            sum = (sum & 0xFFFF) + (sum >> 16);
        return (ushort)~sum;
    }
}
