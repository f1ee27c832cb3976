/*
 * Tests how VpnProxySite handles control packets from the gateway and how it chooses a gateway.
 * Helpers build packets byte by byte: a header, route entries, payloads compressed through
 * SslWrapper.shim_pack, and fragments of a JSON-RPC message. Feed passes a packet to
 * HandleControlPacket with header checking on, and Receive collects the JSON-RPC messages that the
 * shared static Device raises for one site. Route results are read back from DynamicRoutes and
 * DynamicExcludedRoutes. Gateway choice is seen through the fresh DeadAt that a failed Connect
 * leaves on the gateway it picked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Shared.Proxy;
using Shared.Ssl;
using Shared.Vpn;

namespace Shared.Tests;

/// <summary>
/// The control packet rules of VpnProxySite (packets as the gateway sends them) and its gateway choice.
/// </summary>
public class VpnProxySiteTests
{
    private const byte Ctrl = 250;
    private const byte Routes = 5;
    private const byte JsonRpc = 7;
    private const byte Fragment = 8;
    private const byte AppHealth = 9;
    private const byte ExcludedRoutes = 10;
    private const byte Zlib = 2;

    /// <summary>
    /// Static and shared by every test in the class, which is why Receive filters by site name and
    /// removes its handler afterwards.
    /// </summary>
    private static readonly ProxyVpnDevice Device = new(new NullProxyAutoConfig(), "localhost", 3128, 3198, 10);

    private static VpnProxySite CreateSite(string name, string ip6 = "fd00::2", int gateways = 1)
    {
        var site = new VpnSite
        {
            Name = name,
            Ip4 = "100.64.0.2",
            Ip6 = ip6,
            EntitlementBasedRouting = true,
            Routes = new() { "10.9.0.0/16" },
            Gateways = Enumerable.Range(1, gateways)
                .Select(i => new VpnGateway { Id = $"gw{i}", Hostname = "127.0.0.1", Port = 1, Protocol = "tls", Weight = 1 }).ToList()
        };
        return new VpnProxySite(site, Device);
    }

    private static byte[] Packet(byte subtype, params byte[] payload)
    {
        // Header is the Ctrl marker, the subtype, then the payload length as two big-endian bytes;
        // for example a 300-byte payload gives 1, 44.
        return new byte[] { Ctrl, subtype, (byte)(payload.Length >> 8), (byte)payload.Length }.Concat(payload).ToArray();
    }

    private static byte[] Route(string address, byte prefix)
    {
        var ip = IPAddress.Parse(address);
        var family = ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? (byte)4 : (byte)6;
        return new[] { family, prefix }.Concat(ip.GetAddressBytes()).ToArray();
    }

    private static byte[] Zipped(byte[] data)
    {
        // 64 spare bytes leave room for output larger than a small input; only the length that
        // shim_pack returns is kept.
        var output = new byte[data.Length + 64];
        var length = SslWrapper.shim_pack(Zlib, data, data.Length, output, 0, output.Length);
        return output.Take(length).ToArray();
    }

    private static void Feed(VpnProxySite site, byte[] packet) => site.HandleControlPacket(packet, packet.Length, checkHeader: true);

    private static List<string> Receive(VpnProxySite site, params byte[][] packets)
    {
        var messages = new List<string>();
        OnProxyControlChannelMessageReceivedDelegate handler = (siteId, message) =>
        {
            if (siteId == site.Name)
            {
                // Messages are re-serialized as compact JSON text, which is what the tests compare
                // against.
                messages.Add(((JsonNode)message).ToJsonString());
            }
        };
        Device.OnControlChannelMessageReceived += handler;
        try
        {
            foreach (var packet in packets)
            {
                Feed(site, packet);
            }
        }
        finally
        {
            // Unsubscribing in finally keeps handlers from piling up on the static Device even
            // when Feed throws.
            Device.OnControlChannelMessageReceived -= handler;
        }

        return messages;
    }

    /// <summary>
    /// A fragment as SendTo writes it: inner subtype, compression, bytes still to come (big-endian), then the data.
    /// </summary>
    private static byte[] FragmentPacket(byte[] data, uint remaining)
    {
        // For example, remaining 56 is written as 0, 0, 0, 56.
        var body = new byte[] { JsonRpc, 0, (byte)(remaining >> 24), (byte)(remaining >> 16), (byte)(remaining >> 8), (byte)remaining }
            .Concat(data).ToArray();
        return Packet(Fragment, body);
    }

    [Fact]
    public void RoutesKeepRoutableIpv4AndIpv6WithTheirPrefixesOnce()
    {
        var site = CreateSite("routes");
        // The leading byte is the compression byte, 0 here; the excluded-routes test puts Zlib in
        // the same place for a compressed list.
        var payload = new byte[] { 0 }
            .Concat(Route("10.1.0.0", 16))
            .Concat(Route("127.0.0.1", 32))
            .Concat(Route("224.0.0.1", 4))
            .Concat(Route("192.168.1.0", 0))
            .Concat(Route("fd00:1::", 64))
            .Concat(Route("fe80::", 64))
            .Concat(Route("2001:4860::", 32))
            .Concat(Route("2001::", 32))
            .Concat(Route("10.1.0.0", 16))
            .ToArray();

        Feed(site, Packet(Routes, payload));

        Assert.Equal(new[] { "10.1.0.0/16", "fd00:1::/64", "2001:4860::/32" }, site.DynamicRoutes);
    }

    [Fact]
    public void RoutesOfAFamilyTheSiteHasNoAddressForAreIgnored()
    {
        var site = CreateSite("routes-v4", ip6: null);

        // The IPv6 entry is dropped because the site was created without an IPv6 address.
        Feed(site, Packet(Routes, new byte[] { 0 }.Concat(Route("10.2.0.0", 24)).Concat(Route("fd00:2::", 48)).ToArray()));

        Assert.Equal(new[] { "10.2.0.0/24" }, site.DynamicRoutes);
    }

    [Fact]
    public void AnIllegalFamilyEndsParsingButKeepsTheRoutesBeforeIt()
    {
        var site = CreateSite("routes-bad");

        Feed(site, Packet(Routes, new byte[] { 0 }.Concat(Route("10.3.0.0", 16)).Concat(new byte[] { 5, 8, 1, 2, 3, 4 })
            .Concat(Route("10.4.0.0", 16)).ToArray()));

        Assert.Equal(new[] { "10.3.0.0/16" }, site.DynamicRoutes);
    }

    [Fact]
    public void CompressedExcludedRoutesAreReadAndAnEmptyListWithdrawsThem()
    {
        var site = CreateSite("excluded");

        Feed(site, Packet(ExcludedRoutes, new byte[] { Zlib }.Concat(Zipped(Route("10.5.5.0", 24).Concat(Route("fd00:5::", 96)).ToArray())).ToArray()));
        Assert.Equal(new[] { "10.5.5.0/24", "fd00:5::/96" }, site.DynamicExcludedRoutes);
        // Excluded routes are kept apart from DynamicRoutes, which stays empty.
        Assert.Empty(site.DynamicRoutes);

        // A packet with a zero-length payload clears the excluded list.
        Feed(site, Packet(ExcludedRoutes));
        Assert.Empty(site.DynamicExcludedRoutes);
    }

    [Fact]
    public void RoutesAreIgnoredWithoutEntitlementBasedRouting()
    {
        // EntitlementBasedRouting is not set, so route packets change nothing.
        var site = new VpnProxySite(new VpnSite { Name = "static", Ip4 = "100.64.0.3", Routes = new(), Gateways = new() }, Device);

        Feed(site, Packet(Routes, new byte[] { 0 }.Concat(Route("10.6.0.0", 16)).ToArray()));

        Assert.Empty(site.DynamicRoutes);
    }

    [Fact]
    public void JsonRpcMessagesArriveWhetherPlainOrCompressed()
    {
        var site = CreateSite("jsonrpc");
        var plain = Encoding.UTF8.GetBytes("{\"jsonrpc\":\"2.0\",\"id\":1,\"result\":true}");
        var large = Encoding.UTF8.GetBytes("{\"jsonrpc\":\"2.0\",\"id\":2,\"result\":{\"text\":\"" + new string('a', 500) + "\"}}");

        // Four packets are sent: plain, compressed, a compression byte with no JSON, and an
        // unknown compression byte 7. Only the first two are expected to yield messages.
        var messages = Receive(site,
            Packet(JsonRpc, new byte[] { 0 }.Concat(plain).ToArray()),
            Packet(JsonRpc, new byte[] { Zlib }.Concat(Zipped(large)).ToArray()),
            Packet(JsonRpc, 0),
            Packet(JsonRpc, new byte[] { 7 }.Concat(plain).ToArray()));

        Assert.Equal(new[] { Encoding.UTF8.GetString(plain), Encoding.UTF8.GetString(large) }, messages);
    }

    [Fact]
    public void APacketWhoseLengthFieldDisagreesIsDropped()
    {
        var site = CreateSite("badlength");
        var packet = Packet(JsonRpc, new byte[] { 0 }.Concat(Encoding.UTF8.GetBytes("{\"id\":1}")).ToArray());

        // One extra byte makes the real length one more than the header's length field.
        var messages = Receive(site, packet.Concat(new byte[] { 0 }).ToArray());

        Assert.Empty(messages);
    }

    [Fact]
    public void FragmentsInOrderAreJoinedAndOutOfOrderOnesDropped()
    {
        var site = CreateSite("fragments");
        var json = Encoding.UTF8.GetBytes("{\"jsonrpc\":\"2.0\",\"id\":3,\"result\":\"" + new string('f', 40) + "\"}");
        var first = json.Take(20).ToArray();
        var second = json.Skip(20).Take(20).ToArray();
        var last = json.Skip(40).ToArray();
        // The JSON is 76 bytes: 34 before the f's, 40 f's, and 2 closing characters. That gives
        // fragments of 20, 20 and 36 bytes, with remaining values 56, 36 and 0.
        var remainingAfterFirst = (uint)(second.Length + last.Length);

        var inOrder = Receive(site,
            FragmentPacket(first, remainingAfterFirst),
            FragmentPacket(second, (uint)last.Length),
            FragmentPacket(last, 0));
        Assert.Equal(new[] { Encoding.UTF8.GetString(json) }, inOrder);

        // The last fragment does not continue where the first ended: the message is dropped, and the next one starts over.
        var outOfOrder = Receive(site,
            FragmentPacket(first, remainingAfterFirst),
            FragmentPacket(last, 0));
        Assert.Empty(outOfOrder);

        // The dropped attempt leaves nothing behind: a fresh in-order sequence gives exactly one
        // message.
        var again = Receive(site,
            FragmentPacket(first, remainingAfterFirst),
            FragmentPacket(second, (uint)last.Length),
            FragmentPacket(last, 0));
        Assert.Single(again);
    }

    [Fact]
    public void AppHealthIsKeptOnlyWithAnotherGatewayAndAnUnhealthierCurrentOneAsksForAnother()
    {
        // The same health payload is fed to a single-gateway site and to a two-gateway site.
        var health = new byte[] { 0, 0, 0, 0, 5, 0, 0, 0, 2 };

        var single = CreateSite("health-single");
        Feed(single, Packet(AppHealth, health));
        // With no other gateway to switch to, the report is not stored and the counters stay 0.
        Assert.Equal(0u, single.Gateways[0].AppsUnhealthy);

        var pair = CreateSite("health-pair", gateways: 2);
        // Connect fails on the invalid certificate but still picks a gateway and stamps its
        // DeadAt, which is how the next line finds the current one.
        pair.Connect("not a certificate", "");
        var current = pair.Gateways.Single(gw => gw.DeadAt != DateTime.MinValue);
        Feed(pair, Packet(AppHealth, health));

        Assert.Equal(5u, current.AppsTotal);
        Assert.Equal(2u, current.AppsUnhealthy);
        // Returns false here, where the current gateway reports 2 of 5 apps unhealthy and the
        // other gateway reports none.
        Assert.False(pair.CheckAppHealth());
    }

    [Fact]
    public void TheGatewayIsChosenByWeightAmongThoseNotDeadForThirtySeconds()
    {
        var site = CreateSite("pick", gateways: 3);
        site.Gateways[0].Weight = 0;
        // Gateways[0] has weight 0 and Gateways[1] failed 5 s ago, inside the 30 s window, so only
        // Gateways[2] is eligible.
        site.Gateways[1].DeadAt = DateTime.Now.AddSeconds(-5);

        for (var i = 0; i < 5; i++)
        {
            // Reset each round so Gateways[2] stays eligible; five rounds make a pick that could
            // land elsewhere show up.
            site.Gateways[2].DeadAt = DateTime.MinValue;
            Assert.Equal(VpnErrorCode.BadClientCertificate, site.Connect("not a certificate", ""));
            Assert.True(site.Gateways[2].DeadAt > DateTime.Now.AddSeconds(-5), "the only eligible weighted gateway is chosen");
        }

        // All recently dead: the one that failed longest ago is taken.
        site.Gateways[0].DeadAt = DateTime.Now.AddSeconds(-10);
        // All three failed within 30 s. Gateways[1] failed longest ago, 20 s, so it is taken and
        // stamped again.
        site.Gateways[1].DeadAt = DateTime.Now.AddSeconds(-20);
        site.Gateways[2].DeadAt = DateTime.Now.AddSeconds(-5);
        site.Connect("not a certificate", "");
        Assert.True(site.Gateways[1].DeadAt > DateTime.Now.AddSeconds(-5));
    }
}
