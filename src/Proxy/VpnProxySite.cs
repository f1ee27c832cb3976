/*
 * Manages one VPN site's tunnel. Connect chooses a gateway by health, weight and recent failure,
 * resolves its host, and opens the tunnel through SslWrapper; CloseTunnel tears it down. Control
 * packets read from the tunnel go to HandleControlPacket, which answers pings and reports status
 * to the owning ProxyVpnDevice. It also forwards JSON-RPC text, turns route lists into dynamic
 * route updates, and reassembles fragmented messages before dispatching them again. SendTo goes
 * the other way: it wraps a JSON-RPC string in a control header, compresses it when long, and
 * splits it into fragments when its length exceeds 16 bits. The tunnel handle, current gateway and
 * fragment buffers are instance state shared by these methods, and the status, ping-reply and send
 * paths read the gateway that Connect stores.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Serialization;

using Shared.Debug;
using Shared.Extensions;
using Shared.Ssl;
using Shared.Client.Spa;
using Shared.Utility.Url;
using Shared.Utility.Version;
using Shared.Vpn;

namespace Shared.Proxy
{
    /// <summary>
    /// Public properties with JsonPropertyName hold the site configuration copied from a VpnSite,
    /// and Ip4 and Ip6 are left out of written JSON when they are null.
    /// </summary>
    public class VpnProxySite
    {
        private ProxyVpnDevice _device;

        private const string _debugName = "VPN Proxy Site";

        /// <summary>
        /// Every control packet starts with four bytes: the type, the subtype, and a big-endian
        /// 16-bit data length that counts everything after these four bytes.
        /// </summary>
        private const int CTRL_MSG_HDR_SIZE = 4;

        /// <summary>
        /// JSON-RPC and route payloads carry one byte after the header that names their
        /// compression, either Uncompressed or ZlibCompression.
        /// </summary>
        private const int CTRL_COMPRESSION_HDR_SIZE = 1;

        /// <summary>
        /// A fragment adds six bytes after the control header: the inner subtype, its compression
        /// byte, and a big-endian 32-bit count of payload bytes still to follow after this
        /// fragment.
        /// </summary>
        private const int CTRL_FRAGMENT_HDR_SIZE = 6;

        /// <summary>
        /// SendTo refuses DTLS packets whose header plus data exceed this 16 KiB limit.
        /// </summary>
        private const int TLS_RECORD_SIZE = 16 * 1024;

        /// <summary>
        /// 65529 plus the 6-byte fragment header equals 65535, so a full fragment's length still
        /// fits the 16-bit header field.
        /// </summary>
        private const int MAX_FRAGMENT_DATA_LEN = 65529;

        /// <summary>
        /// Works out to 65539 bytes, the size of the scratch buffer SendTo reuses for every
        /// fragment it writes.
        /// </summary>
        private const int MAX_PACKET_SIZE = MAX_FRAGMENT_DATA_LEN + CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE;

        // Control packet subtypes.

        private const byte VpnTypeCtrl = 250;
        /// <summary>
        /// Values of the subtype byte at index 1 of a control packet. HandleControlPacket switches
        /// on them, and subtypes without a case, such as statistics and IP states, are ignored.
        /// </summary>
        private const byte VpnSubTypeReady = 0;
        private const byte VpnSubTypeStatistics = 1;
        private const byte VpnSubTypePing = 2;
        private const byte VpnSubTypePong = 3;
        private const byte VpnSubTypeRulesInPlace = 4;
        private const byte VpnSubTypeRoutes = 5;
        private const byte VpnSubTypeIpStates = 6;
        private const byte VpnSubTypeJsonRpc = 7;
        private const byte VpnSubTypeFragment = 8;
        private const byte VpnSubTypeAppHealth = 9;
        private const byte VpnSubTypeExcludedRoutes = 10;

        /// <summary>
        /// Compression byte values; any other value makes HandleControlPacket drop the payload.
        /// </summary>
        private const byte Uncompressed = 0;

        private const byte ZlibCompression = 2;

        // Route address family

        private const byte IpRouteInet4 = 4;
        /// <summary>
        /// Address family bytes that open each entry of a routes message; the entry then holds a
        /// prefix length and 4 or 16 address bytes.
        /// </summary>
        private const byte IpRouteInet6 = 6;

        /// <summary>
        /// Handle returned by SslWrapper.shim_connect. A value of 0 means no open tunnel, and
        /// Tunnel exposes the handle read-only.
        /// </summary>
        private uint _tunnel = 0;

        /// <summary>
        /// Gateway chosen by the latest Connect. The READY, AppHealth and SendTo paths dereference
        /// it, so they rely on Connect having run.
        /// </summary>
        private VpnGateway _currentVpnGateway = null;

        /// <summary>
        /// Passed to shim_connect and SetSiteStatus alongside _currentIP, which is the address
        /// actually dialled.
        /// </summary>
        private string _currentHost = null;

        private string _currentIP = null;

        /// <summary>
        /// Set by a RULES control message and reset by CloseTunnel on every close.
        /// </summary>
        private bool _tunnelRulesReady = false;

        /// <summary>
        /// Reassembly state for fragmented control messages, kept across HandleControlPacket calls.
        /// A fragmentPacketPos of 0 means no message is in progress, and fragmentTotalLength is the
        /// payload size announced by the first fragment.
        /// </summary>
        private byte[] fragmentPacket = null;
        private uint fragmentPacketPos = 0;
        private uint fragmentTotalLength = 0;
        private byte fragmentSubtype = 0;
        private byte fragmentCompression = 0;

        /// <summary>
        /// Routes learned from routes messages when EntitlementBasedRouting is on.
        /// UpdateDynamicRoutes replaces the whole list each time, so the getter returns whichever
        /// list was current at the time of the call.
        /// </summary>
        private List<string> _dynamicRoutes;
        public List<string> DynamicRoutes
        {
            get { return _dynamicRoutes; }
        }

        /// <summary>
        /// Filled from VpnSubTypeExcludedRoutes messages in the same way as the dynamic routes.
        /// </summary>
        private List<string> _dynamicExcludedRoutes;
        public List<string> DynamicExcludedRoutes
        {
            get { return _dynamicExcludedRoutes; }
        }

        [JsonPropertyName("Name")] public string Name { get; set; }
        [JsonPropertyName("Ip4"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public string Ip4 { get; set; }
        [JsonPropertyName("Ip6"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public string Ip6 { get; set; }
        [JsonPropertyName("Routes")] public List<string> Routes { get; set; }
        [JsonPropertyName("Gateways")] public List<VpnGateway> Gateways { get; set; }
        [JsonPropertyName("ExcludedRoutes")] public List<string> ExcludedRoutes { get; set; }
        [JsonPropertyName("SpaConfigWithMode")]    public SpaConfigWithMode SpaConfigWithMode { get; set; }
        [JsonPropertyName("EntitlementBasedRouting")] public bool EntitlementBasedRouting { get; set; }
        [JsonPropertyName("ProxySiteId")]    public long ProxySiteId { get; set; }

        /// <summary>
        /// Copies the site's configuration. List properties such as Routes and Gateways share the
        /// VpnSite's list instances rather than copies. ProxySiteId starts at -1 and is passed
        /// unchanged to the device's route add and remove calls.
        /// </summary>
        public VpnProxySite(VpnSite site, ProxyVpnDevice vpn)
        {
            _device = vpn;
            _dynamicRoutes = new List<string>();
            _dynamicExcludedRoutes = new List<string>();
            Name = site.Name;
            Ip4 = site.Ip4;
            Ip6 = site.Ip6;
            Routes = site.Routes;
            Gateways = site.Gateways;
            ExcludedRoutes = site.ExcludedRoutes;
            SpaConfigWithMode = site.SpaConfigWithMode;
            EntitlementBasedRouting = site.EntitlementBasedRouting;
            ProxySiteId = -1;
        }

        public uint Tunnel { get { return _tunnel; } }

        /// <summary>
        /// Returns a literal IP unchanged; otherwise it returns one address picked at random from
        /// the DNS answer. On socket or IO errors, including socket errors wrapped in an
        /// AggregateException, it logs and returns an empty string. Handle rethrows an
        /// AggregateException holding any other inner exception.
        /// </summary>
        private string Lookup(string host)
        {
            if (IPAddress.TryParse(host, out IPAddress _))
            {
                return host;
            }

            try
            {
                DNSLookup.Resolve(host, 10, out IPHostEntry hostEntry);
                var rng = new Random();
                return hostEntry.AddressList[rng.Next(0, hostEntry.AddressList.Length)].ToString();
            }
            catch (SocketException e)
            {
                SslWrapper.shim_log_device(
                    "lookup of " + host + " failed: " + e.Message
                );
            }
            catch (AggregateException e)
            {
                e.Handle((e) =>
                {
                    if (e is SocketException)
                    {
                        SslWrapper.shim_log_device(
                            "lookup of " + host + " failed: " + e.Message
                        );
                        return true;
                    }
                    return false;
                });
            }
            catch (IOException e)
            {
                SslWrapper.shim_log_device("lookup of " + host + " failed: " + e.Message);
            }

            // An empty string marks lookup failure. Connect then still passes the hostname as
            // _currentHost, with an empty IP.
            return "";
        }

        /// <summary>
        /// Chooses a gateway in three tiers: first a weighted random pick among eligible gateways,
        /// then the first gateway never marked dead, then the best remaining gateway by death time
        /// or unhealthy count.
        /// </summary>
        private VpnGateway PickGateway()
        {
            // This is the lowest unhealthy-app count over all gateways. It
            // throws InvalidOperationException when Gateways is empty. Only gateways at this
            // minimum are eligible.
            var minUnhealthy = Gateways.Min(gw => gw.AppsUnhealthy);
            var weightSum = 0;
            foreach (var gw in Gateways)
            {
                // Eligible means marked dead at least 30 seconds ago and at the minimum unhealthy
                // count. A DeadAt of DateTime.MinValue counts as long dead, so gateways that never
                // failed qualify.
                if (DateTime.Now.Subtract(gw.DeadAt).TotalSeconds >= 30 &&
                    gw.AppsUnhealthy <= minUnhealthy)
                    weightSum += gw.Weight;
            }

            if (weightSum > 0)
            {
                var rng = new Random();
                // With eligible weights 1 and 3 the sum is 4. Pick 0 returns the first gateway,
                // because its running total 1 exceeds 0, and picks 1 to 3 return the second, whose
                // running total 4 is the first to exceed them.
                var pick = rng.Next(0, weightSum);
                weightSum = 0;
                foreach (var gw in Gateways)
                {
                    if (DateTime.Now.Subtract(gw.DeadAt).TotalSeconds >= 30 &&
                        gw.AppsUnhealthy <= minUnhealthy)
                    {
                        weightSum += gw.Weight;

                        if (weightSum > pick)
                            return gw;
                    }
                }
            }

            // Reached when every gateway is ineligible or all eligible weights are zero. A gateway
            // never marked dead, or reset by Connect, is preferred here.
            foreach (var gw in Gateways)
            {
                if (gw.DeadAt == DateTime.MinValue)
                    return gw;
            }

            VpnGateway minGw;
            // When the lowest unhealthy count is 0, take the gateway whose failure is oldest;
            // otherwise take the one with the fewest unhealthy apps. Because the comparisons are
            // strict, ties go to the earlier gateway in the list.
            if (minUnhealthy == 0)
                minGw = Gateways.Aggregate(null, (VpnGateway best, VpnGateway next) => best == null || best.DeadAt > next.DeadAt ? next : best, best => best);
            else
                minGw = Gateways.Aggregate(null, (VpnGateway best, VpnGateway next) => best == null || best.AppsUnhealthy > next.AppsUnhealthy ? next : best, best => best);

            return minGw;
        }

        /// <summary>
        /// Opens a tunnel to one gateway and returns the driver's error code, which is
        /// VpnErrorCode.None on success. Each call reports Connected or Down to the device. A
        /// failed gateway gets DeadAt set to now, which keeps PickGateway's weighted tier from
        /// choosing it for 30 seconds.
        /// </summary>
        public VpnErrorCode Connect(string p12, string ca)
        {

            _currentVpnGateway = PickGateway();
            // Apparently cleared as every login but just in case...
            _currentVpnGateway.AppsTotal = 0;
            _currentVpnGateway.AppsUnhealthy = 0;
            _currentVpnGateway.AppsHealthTime = DateTime.MinValue;
            // Clearing DeadAt here lets a failure below stamp a fresh time, while a success leaves
            // the gateway looking never-dead to PickGateway.
            _currentVpnGateway.DeadAt = DateTime.MinValue;

            _currentIP = Lookup(_currentVpnGateway.Hostname);
            // _currentHost is empty when the hostname is already an IP literal, because Lookup
            // returns it unchanged. When lookup fails, _currentIP is empty and the hostname is
            // passed instead.
            _currentHost = _currentIP != _currentVpnGateway.Hostname ? _currentVpnGateway.Hostname : "";
            Log.Info(_debugName.CreateCallerLog($"Connecting to Site '{Name}' using {_currentHost}:{_currentVpnGateway.Port} ({_currentIP}) with {_currentVpnGateway.Protocol}."));

            // The DTLS and QUIC flags come from the gateway's Protocol string. SPA mode, name and
            // key are all null when SpaConfigWithMode is not set.
            _tunnel = SslWrapper.shim_connect(
                Name,
                _currentHost,
                _currentIP,
                _currentVpnGateway.Port,
                30,
                true,
                _currentVpnGateway.Protocol.Equals("dtls"),
                _currentVpnGateway.Protocol.Equals("quic"),
                p12,
                ca,
                SpaConfigWithMode?.Mode.ToLower(),
                SpaConfigWithMode?.Name,
                SpaConfigWithMode?.Key,
                null,
                ApplicationVersion.Current().Version,
                out VpnDriverError err
            );

            if (_tunnel == 0 || err.VpnErrorCode != VpnErrorCode.None)
            {
                _currentVpnGateway.DeadAt = DateTime.Now;
                _device.SetSiteStatus(Name, null, null, null, VpnSiteStatus.Down, err.VpnErrorCode);
                Log.Info(_debugName.CreateCallerLog($"Connection to {_currentHost} ({_currentIP}) failed: {err.ToLogString()}"));
                // A handle can come back together with an error code; it is disconnected so that
                // _tunnel is 0 after any failure.
                if (_tunnel != 0)
                {
                    SslWrapper.shim_disconnect(_tunnel);
                    _tunnel = 0;
                }
            }
            else
            {
                _device.SetSiteStatus(Name, _currentVpnGateway.Id, _currentHost, _currentIP, VpnSiteStatus.Connected, VpnErrorCode.None);
                Log.Info(_debugName.CreateCallerLog($"Connection opened with {_currentHost} ({_currentIP})"));
            }

            return err.VpnErrorCode;
        }

        /// <summary>
        /// Only logs, and only while a tunnel is open; closing the tunnel is left to CloseTunnel.
        /// </summary>
        public void Logout()
        {
            if (_tunnel != 0)
            {
                Log.Info(_debugName.CreateCallerLog("Logging out from Site '" + Name + "'"));
            }
        }

        /// <summary>
        /// Reports the site Down only when deploymentWillEnd is true. It resets the rules flag even
        /// when no tunnel is open, so a repeated call does nothing more than report the status
        /// again.
        /// </summary>
        public void CloseTunnel(bool deploymentWillEnd = true)
        {
            if (deploymentWillEnd)
            {
                _device.SetSiteStatus(Name, null, null, null, VpnSiteStatus.Down, VpnErrorCode.None);
            }

            _tunnelRulesReady = false;

            if (_tunnel == 0)
            {
                return;
            }

            Log.Info(_debugName.CreateCallerLog("Closing VpnTunnel from Site '" + Name + "'"));

            // _tunnel is zeroed before shim_disconnect, so Tunnel reports 0 from this point on.
            uint t = _tunnel;
            _tunnel = 0;
            SslWrapper.shim_disconnect(t);
        }

        private static bool IsIP4Routeable(byte[] addr)
        {
            if (addr[0] == 0 || addr[0] == 127)
            {
                return false;
            }

            if (addr[0] == 255 && addr[1] == 255 && addr[2] == 255 && addr[3] == 255)
            {
                return false;
            }

            // MULTICAST
            if ((addr[0] & 0xF0) == 0xE0)
            {
                return false;
            }

            if (addr[0] == 169 && addr[1] == 254)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Expects 16 bytes in network order, as copied from a routes entry.
        /// </summary>
        private static bool IsIP6Routeable(byte[] addr)
        {
            // MULTICAST
            if (addr[0] == 0xFF)
            {
                return false;
            }

            // LINKSCOPE
            if (addr[0] == 0xFE && (addr[1] & 0xC0) == 0x80)
            {
                return false;
            }

            // This excludes the Teredo 2001::/32 and 6to4 2002::/16 prefixes.
            if (addr[0] == 0x20 && ((addr[1] == 0x01 && addr[2] == 0 && addr[3] == 0) || addr[1] == 0x02))
            {
                return false;
            }

            // UNSPECIFIED
            int x = 0;
            // x ends at the index of the first nonzero byte, or at 16 for an all-zero address. For
            // ::1 it stops at 15 with that byte equal to 1.
            for (; x < 16; x++)
            {
                if (addr[x] != 0)
                {
                    break;
                }
            }
            if (x == 16)
            {
                return false;
            }

            // LOOPBACK
            if ((x == 15 && addr[15] == 1))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Dispatches one control packet by its subtype byte. With checkHeader, the 16-bit length
        /// field must equal len minus 4; otherwise only len is trusted. The reassembly path calls
        /// back in with checkHeader false because its rebuilt header carries a zero length.
        /// </summary>
        public void HandleControlPacket(byte[] packet, int len, bool checkHeader = false)
        {
            if (len < CTRL_MSG_HDR_SIZE)
            {
                return;
            }

            int datalen;
            if (checkHeader)
            {
                datalen = packet[2]*256+packet[3];
                if (CTRL_MSG_HDR_SIZE + datalen != len)
                {
                    Log.Info(_debugName.CreateCallerLog("Invalid control packet."));
                    return;
                }
            }
            else
            {
                datalen = len - CTRL_MSG_HDR_SIZE;
            }

            byte subtype = packet[1];

            switch (subtype)
            {
            case VpnSubTypeReady:
                Log.Debug(_debugName.CreateCallerLog("READY"));
                /* Connection is up and working (used for detecting passthrough proxies) */
                _device.SetSiteStatus(Name, _currentVpnGateway.Id, _currentHost, _currentIP, VpnSiteStatus.Up, VpnErrorCode.None);
                break;
            case VpnSubTypePing:
                Log.Debug(_debugName.CreateCallerLog("PING"));
                // The ping is echoed in place with only the subtype changed, so its payload and
                // length go back unchanged.
                packet[1] = VpnSubTypePong; // convert to PONG
                SslWrapper.shim_write(_tunnel, packet, len, 0);
                Log.Debug(_debugName.CreateCallerLog("Sent PONG back"));
                break;
            case VpnSubTypePong:
                Log.Debug(_debugName.CreateCallerLog("PONG"));
                /* Pong isn't needed here, tunnel would have disconnect if we didn't get it */
                break;
            case VpnSubTypeRulesInPlace:
                Log.Debug(_debugName.CreateCallerLog("RULES"));
                // We may encounter another RULES message later if device posture if periodically reevaluated, for now ignore it
                if (!_tunnelRulesReady)
                {
                    _tunnelRulesReady = true;
                }
                break;
            case VpnSubTypeJsonRpc:
            {
                Log.Debug(_debugName.CreateCallerLog("JSONRPC"));
                // datalen includes the compression byte, so a value of 1 or less means no JSON
                // text follows.
                if (datalen <= CTRL_COMPRESSION_HDR_SIZE)
                {
                    Log.Debug(_debugName.CreateCallerLog("Empty JSONRPC Packet."));
                    break;
                }

                byte compression = packet[4];
                Log.Debug(_debugName.CreateCallerLog($"Compression '{compression}'"));
                byte[] buf = packet;
                int offset = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE;
                datalen -= CTRL_COMPRESSION_HDR_SIZE;
                if (compression == Uncompressed)
                {
                    /* Do nothing */
                }
                else if (compression == ZlibCompression)
                {
                    Log.Debug(_debugName.CreateCallerLog("Got compressed SendTo"));
                    // Inflated output is capped at 64 times the compressed size. A negative result
                    // from shim_unpack is treated as failure, and the message is dropped.
                    byte[] inflatedBuf = new byte[datalen*64];
                    datalen = SslWrapper.shim_unpack(
                        compression,
                        buf, offset, datalen,
                        inflatedBuf, inflatedBuf.Length
                    );

                    if (datalen < 0)
                    {
                        Log.Debug(_debugName.CreateCallerLog("Failed to unpack SendTo"));
                        break;
                    }

                    buf = inflatedBuf; offset = 0;
                }
                else
                {
                    Log.Debug(_debugName.CreateCallerLog("Unsupported compression type"));
                    break;
                }

                // The text is decoded as UTF-8 from the payload start: offset 5 in the raw packet,
                // or offset 0 in the inflated buffer.
                _device.SendTo(Name, Encoding.UTF8.GetString(buf, offset, datalen));
                break;
            }
            case VpnSubTypeRoutes:
            case VpnSubTypeExcludedRoutes:
            {
                Log.Debug(_debugName.CreateCallerLog("ROUTES"));
                // Route messages are ignored entirely unless EntitlementBasedRouting is set.
                if (!EntitlementBasedRouting)
                {
                    break;
                }

                // An empty payload yields an empty route list, which UpdateDynamicRoutes treats as
                // removal of every stored route of that kind.
                var compression = datalen > 0 ? packet[4] : Uncompressed;
                Log.Debug(_debugName.CreateCallerLog($"Compression '{compression}'"));

                byte[] buf = packet;
                int offset = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE;
                var routesLength = datalen > 0 ? datalen - CTRL_COMPRESSION_HDR_SIZE : 0;
                if (compression == Uncompressed)
                {
                    /* Do nothing */
                }
                else if (compression == ZlibCompression)
                {
                    Log.Debug(_debugName.CreateCallerLog("Got compressed routes"));

                    byte[] inflatedBuf = new byte[routesLength * 64];
                    routesLength = SslWrapper.shim_unpack(
                        compression,
                        buf, offset, routesLength,
                        inflatedBuf, inflatedBuf.Length
                    );

                    if (routesLength < 0)
                    {
                        Log.Debug(_debugName.CreateCallerLog("Failed to unpack routes"));
                        break;
                    }

                    buf = inflatedBuf; offset = 0;
                }
                else
                {
                    Log.Debug(_debugName.CreateCallerLog("Unsupported compression type"));
                    break;
                }

                var newRoutes = new List<string>();
                var end = routesLength + offset;
                while (offset < end)
                {
                    /* Route message must include at least 1 byte of address family, 1 byte of prefix length
                     * and smallest address variant is IPv4 (4 bytes) */
                    if (offset + 2 > end)
                    {
                        Log.Debug(_debugName.CreateCallerLog($"Short route data in ROUTES message, {offset}/{end}"));
                        break;
                    }

                    byte family = buf[offset++];
                    int prefixLen = buf[offset++];

                    string newroute = null;
                    if (family == IpRouteInet4 && prefixLen < 33)
                    {
                        if (offset + 4 > end)
                        {
                            Log.Debug(_debugName.CreateCallerLog($"Short IPv4 route data in ROUTES message, {offset}/{end}"));
                            break;
                        }

                        byte[] a = new byte[4];
                        Array.Copy(buf, offset, a, 0, 4);

                        // Entries with prefix 0, a non-routable address, or a site without the
                        // matching Ip4 or Ip6 are skipped, but their bytes are still consumed.
                        if (Ip4 != null && prefixLen > 0 && IsIP4Routeable(a))
                        {
                            newroute = new IPAddress(a)?.ToString() + "/" + prefixLen.ToString();
                        }
                        offset += 4;
                    }
                    else if (family == IpRouteInet6 && prefixLen < 129)
                    {
                        if (offset + 16 > end)
                        {
                            Log.Debug(_debugName.CreateCallerLog($"Short IPv6 route data in ROUTES message, {offset}/{end}"));
                            break;
                        }

                        byte[] a = new byte[16];
                        Array.Copy(buf, offset, a, 0, 16);

                        if (Ip6 != null && prefixLen > 0 && IsIP6Routeable(a))
                        {
                            newroute = new IPAddress(a)?.ToString() + "/" + prefixLen.ToString();
                        }
                        offset += 16;
                    }
                    else
                    {
                        Log.Debug(_debugName.CreateCallerLog("Got illegal address family"));
                        break;
                    }

                    // A route repeated within one message is kept only once.
                    if (newroute != null && !newRoutes.Exists( x => x.Equals(newroute) ))
                    {
                        newRoutes.Add(newroute);
                        Log.Debug("Got dynamic route: " + newroute);
                    }
                }
                // packet[1] also holds the inner subtype when this packet was rebuilt from
                // fragments.
                UpdateDynamicRoutes(newRoutes, packet[1] == VpnSubTypeExcludedRoutes);
                break;
            }
            case VpnSubTypeFragment:
            {
                // Each rejection below also discards any message already partly reassembled.
                if (datalen <= CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE)
                {
                    Log.Debug(_debugName.CreateCallerLog("Too short fragment"));
                    fragmentPacketPos = 0;
                    fragmentPacket = null;
                    break;
                }

                // Bytes 6 to 9 give the payload bytes still to come after this fragment, not an
                // offset. On the first fragment, this value plus the fragment's own length is the
                // total size.
                uint fragmentPos = GetUInt32(packet, 6);
                uint fragmentLength = (uint)(datalen - CTRL_FRAGMENT_HDR_SIZE);

                // Rejects totals whose rebuilt buffer, with its 5 leading bytes, would exceed the
                // largest array .NET allows.
                if ((ulong)fragmentPos + fragmentLength > (ulong)(Array.MaxLength - CTRL_MSG_HDR_SIZE - CTRL_COMPRESSION_HDR_SIZE))
                {
                    Log.Debug(_debugName.CreateCallerLog("Invalid fragment length"));
                    fragmentPacketPos = 0;
                    fragmentPacket = null;
                    break;
                }

                // Each later fragment must repeat the subtype and compression and announce exactly
                // the bytes left. With a 100000-byte total and a first fragment of 65529 bytes,
                // the next one must carry 34471 bytes with 0 remaining, since 100000 - 65529
                // equals 0 + 34471.
                if (fragmentPacketPos == 0)
                {
                    fragmentSubtype = packet[4];
                    fragmentCompression = packet[5];
                    fragmentTotalLength = fragmentPos + fragmentLength;
                    // The buffer starts at the first fragment's size plus 5 leading bytes reserved
                    // for the rebuilt header and compression byte.
                    fragmentPacket = new byte[CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + fragmentLength];
                } else if (packet[4] != fragmentSubtype || packet[5] != fragmentCompression || fragmentTotalLength - fragmentPacketPos != fragmentPos + fragmentLength) {
                    Log.Debug(_debugName.CreateCallerLog("Out of order fragment"));
                    fragmentPacketPos = 0;
                    fragmentPacket = null;
                    break;
                }

                long neededLength = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + (long)fragmentPacketPos + fragmentLength;
                if (neededLength > fragmentPacket.Length)
                {
                    long fullLength = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + (long)fragmentTotalLength;
                    // Growth doubles the buffer but not past the full message size. After a
                    // 65529-byte first fragment of 100000, the array is 65534 long and 100005 is
                    // needed; doubling to 131068 is capped at 100005.
                    long grownLength = Math.Max(neededLength, Math.Min((long)fragmentPacket.Length * 2, fullLength));
                    Array.Resize(ref fragmentPacket, (int)grownLength);
                }

                // Fragment data starts at offset 10 of the incoming packet and lands after the 5
                // reserved bytes.
                Array.Copy(packet,
                           CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE,
                           fragmentPacket,
                           CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + fragmentPacketPos,
                           fragmentLength);

                fragmentPacketPos += fragmentLength;

                if (fragmentPacketPos == fragmentTotalLength)
                {
                    // Once all bytes are in, a normal header is written over the reserved bytes
                    // and the message is dispatched again as its inner subtype. A reassembled
                    // JSON-RPC or route message therefore takes the same path as an unfragmented
                    // one.
                    fragmentPacket[0] = VpnTypeCtrl;
                    fragmentPacket[1] = fragmentSubtype;
                    fragmentPacket[2] = fragmentPacket[3] = 0; // Force header length size to 0, all other fields should be ok to use
                    fragmentPacket[4] = fragmentCompression;
                    HandleControlPacket(fragmentPacket, (int)(CTRL_MSG_HDR_SIZE+CTRL_COMPRESSION_HDR_SIZE+fragmentTotalLength), checkHeader: false);
                    fragmentPacketPos = 0;
                    fragmentPacket = null;
                }
                break;
            }
            case VpnSubTypeAppHealth:
            {
                // App health is acted on only when there is more than one gateway. A valid message
                // has 9 data bytes, and the two big-endian counts are read from offsets 5 and 9:
                // total apps, then unhealthy ones.
                if (Gateways.Count > 1)
                {
                    if (datalen == 9)
                    {
                        _currentVpnGateway.AppsTotal = GetUInt32(packet, 5);
                        _currentVpnGateway.AppsUnhealthy = GetUInt32(packet, 9);
                        _currentVpnGateway.AppsHealthTime = DateTime.Now;
                        Log.Info(_debugName.CreateCallerLog($"[{_currentVpnGateway.Id}] Got AppHealth {_currentVpnGateway.AppsUnhealthy}/{_currentVpnGateway.AppsTotal}"));

                        if (!CheckAppHealth())
                        {
                            // When another gateway looks healthier, the owning device is asked to
                            // reconnect this site.
                            _device.ReconnectSite(this);
                        }
                    }
                    else
                    {
                        Log.Warn(_debugName.CreateCallerLog("Bad apphealth message"));
                    }
                }

                break;
            }
            }
        }

        /// <summary>
        /// Returns false when some gateway looks healthier than the current one. Any gateway marked
        /// dead over 120 seconds ago, or never, with fewer unhealthy apps than the current gateway
        /// makes it false; for example, current at 3 unhealthy and another at 0 that never died.
        /// The strict comparison means the current gateway never beats itself.
        /// </summary>
        public bool CheckAppHealth()
        {
            var now = DateTime.Now;
            // If we haven't had any health response for a while, reset the gateway to healthy
            foreach (var gw in Gateways)
            {
                if (gw.AppsHealthTime > DateTime.MinValue)
                {
                    // Health counts older than 600 seconds are cleared so that stale reports stop
                    // counting against a gateway.
                    if (now.Subtract(gw.AppsHealthTime).TotalSeconds > 600)
                    {
                        Log.Info(_debugName.CreateCallerLog("Reset AppHealth for gateway with id '" + gw.Id + "'"));
                        gw.AppsTotal = 0;
                        gw.AppsUnhealthy = 0;
                        gw.AppsHealthTime = DateTime.MinValue;
                    }
                }
            }

            // If there are more healthy gateways than the current one and it has been over 2 minutes
            // since last death, signal the need for a reconnect
            foreach (var gw in Gateways)
            {
                if (now.Subtract(gw.DeadAt).TotalSeconds > 120 &&
                    gw.AppsUnhealthy < _currentVpnGateway.AppsUnhealthy)
                {
                    Log.Warn(_debugName.CreateCallerLog("Unhealthy gateway detected"));
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Reads a big-endian 32-bit value; bytes 00 00 01 00 give 256. The bytes at pos through
        /// pos + 3 must exist in the array.
        /// </summary>
        private uint GetUInt32(byte[] x, int pos)
        {
            return ((uint)x[pos] << 24) | ((uint)x[pos + 1] << 16) | ((uint)x[pos + 2] << 8) | (uint)x[pos + 3];
        }

        /// <summary>
        /// Diffs the new list against the stored one of the same kind. Routes that disappeared are
        /// removed from the device, and routes that are new and not in the static Routes list are
        /// added. The new list then becomes the stored one, and routes present in both lists cause
        /// no device call.
        /// </summary>
        private void UpdateDynamicRoutes(List<string> routes, bool excluded)
        {
            var origRouteList = excluded ? _dynamicExcludedRoutes : _dynamicRoutes;

            foreach (var route in origRouteList)
            {
                if (!routes.Exists(x => x.Equals(route)))
                {
                    Log.Debug(_debugName.CreateCallerLog("Route '" + route + "' was removed, removing from SdpProxy"));
                    if (excluded)
                    {
                        _device.RemoveSiteExcludedRoute(ProxySiteId, route);
                    }
                    else
                    {
                        _device.RemoveSiteRoute(ProxySiteId, route);
                    }
                }
            }

            foreach (var route in routes)
            {
                if (!origRouteList.Exists(x => x.Equals(route)) &&
                    !Routes.Exists(x => x.Equals(route)))
                {
                    Log.Debug(_debugName.CreateCallerLog("Route '" + route + "' was added, updating in SdpProxy"));
                    if (excluded)
                    {
                        _device.AddSiteExcludedRoute(ProxySiteId, route);
                    }
                    else
                    {
                        _device.AddSiteRoute(ProxySiteId, route);
                    }
                }
            }

            if (excluded)
            {
                _dynamicExcludedRoutes = routes;
            }
            else
            {
                _dynamicRoutes = routes;
            }
        }

        /// <summary>
        /// Wraps msg as a JSON-RPC control packet and writes it to the tunnel, returning true only
        /// when every write reports the full byte count. Payloads over 100 bytes are zlib-packed
        /// into the same buffer; shim_pack gets the uncompressed length as its capacity, and only a
        /// positive result is used.
        /// </summary>
        public bool SendTo(string msg)
        {
            var pkt= Encoding.UTF8.GetBytes(msg);
            int len = pkt.Length;

            byte[] newpkt = new byte[CTRL_MSG_HDR_SIZE+CTRL_COMPRESSION_HDR_SIZE+len];
            newpkt[0] = VpnTypeCtrl;
            newpkt[1] = VpnSubTypeJsonRpc;
            newpkt[4] = Uncompressed;
            System.Buffer.BlockCopy(pkt, 0, newpkt, CTRL_MSG_HDR_SIZE+CTRL_COMPRESSION_HDR_SIZE, len);

            if (len > 100)
            {
                int compressed_len = SslWrapper.shim_pack(ZlibCompression, pkt, len, newpkt, CTRL_MSG_HDR_SIZE+CTRL_COMPRESSION_HDR_SIZE, len);
                if (compressed_len > 0)
                {
                    len = compressed_len;
                    newpkt[4] = ZlibCompression;
                }
            }
            // len now counts the compression byte plus the payload, the value the header length
            // field carries. For example, a 300-byte message packed to 120 bytes gives len 121,
            // header bytes 0 and 121, and a 125-byte write.
            len += CTRL_COMPRESSION_HDR_SIZE;

            // The DTLS size check runs before any fragmenting, so an oversized DTLS message is
            // refused rather than split.
            if (len + CTRL_MSG_HDR_SIZE > TLS_RECORD_SIZE && _currentVpnGateway.Protocol.Equals("dtls"))
            {
                Log.Debug(_debugName.CreateCallerLog($"Packet size too large for DTLS: {len+CTRL_MSG_HDR_SIZE}"));
                return false;
            }

            bool result;

            // Above 65535 the length no longer fits the header, so the payload is sent as
            // fragments of at most 65529 bytes. Each fragment names JSON-RPC as its inner subtype
            // and zlib as its compression.
            if (len > ushort.MaxValue)
            {
                result = true;
                uint pos = 0;

                len -= CTRL_COMPRESSION_HDR_SIZE;

                byte[] fragPacket = new byte[MAX_PACKET_SIZE];

                while (pos < len) {
                    fragPacket[0] = VpnTypeCtrl;
                    fragPacket[1] = VpnSubTypeFragment;
                    int fragment_size = len - (int)pos;
                    if (fragment_size > MAX_FRAGMENT_DATA_LEN)
                        fragment_size = MAX_FRAGMENT_DATA_LEN;
                    fragPacket[2] = (byte)((fragment_size + CTRL_FRAGMENT_HDR_SIZE)/256);
                    fragPacket[3] = (byte)((fragment_size + CTRL_FRAGMENT_HDR_SIZE)%256);
                    fragPacket[4] = VpnSubTypeJsonRpc;
                    fragPacket[5] = ZlibCompression; // We only compress the json-rpc packet and the SDP-gw already knows this
                    // remaining counts payload bytes after this fragment, so the last fragment
                    // carries 0, matching what HandleControlPacket's reassembly expects.
                    uint remaining = (uint)len - pos - (uint)fragment_size;
                    fragPacket[6] = (byte)((remaining >> 24) & 0xff);
                    fragPacket[7] = (byte)((remaining >> 16) & 0xff);
                    fragPacket[8] = (byte)((remaining >> 8) & 0xff);
                    fragPacket[9] = (byte)((remaining) & 0xff);
                    // Payload is copied from offset 5 of newpkt, skipping the header and
                    // compression byte, because the compression type travels in each fragment
                    // header instead.
                    System.Array.Copy(newpkt, CTRL_MSG_HDR_SIZE+CTRL_COMPRESSION_HDR_SIZE+pos, fragPacket, CTRL_MSG_HDR_SIZE+CTRL_FRAGMENT_HDR_SIZE, fragment_size);

                    // A short write on any fragment stops the loop and makes the result false.
                    if (SslWrapper.shim_write(_tunnel, fragPacket, CTRL_MSG_HDR_SIZE+CTRL_FRAGMENT_HDR_SIZE+fragment_size, 0) != CTRL_MSG_HDR_SIZE+CTRL_FRAGMENT_HDR_SIZE+fragment_size)
                    {
                        result = false;
                        break;
                    }

                    pos += (uint)fragment_size;
                }
            }
            else
            {
                // The length field is big-endian and covers the compression byte plus the payload.
                newpkt[2] = (byte)(len/256);
                newpkt[3] = (byte)(len%256);

                result = SslWrapper.shim_write(_tunnel, newpkt, CTRL_MSG_HDR_SIZE + len, 0) == CTRL_MSG_HDR_SIZE + len;
            }

            return result;
        }
    }
}
