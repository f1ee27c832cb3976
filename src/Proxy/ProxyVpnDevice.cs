/*
 * Adapts a native proxy engine, reached through SdpProxyWrapper, to the IVpnDevice contract. The
 * constructor creates and configures the engine, clears a leftover OS PAC setting that points at
 * this engine, and runs the engine's blocking loop on a background thread. Deploy parses a
 * deployment and calls Redeploy, which builds one VpnProxySite per site and starts a connect
 * thread for each through ReconnectSite; ConnectSite registers each connected site as a gateway
 * with its routes. Redeploy waits until a site registers, every site gives up or the deployment is
 * replaced, then configures DNS and the OS PAC URL. Native code calls back into static methods and
 * uses GCHandle pointers to find the device or site; Logout removes gateways, resets the engine
 * and restores or enforces OS proxy settings.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Json;
using Shared.Vpn;
using Site = Shared.Vpn.VpnSite;
using Log = Shared.Debug.Log;

namespace Shared.Proxy
{
    public class ProxyVpnDevice : IVpnDevice
    {
        /// <summary>
        /// Status table keyed by site name and passed whole to OnSiteStatusChanged; every read and
        /// write locks on this object.
        /// </summary>
        readonly Sites _sites = new Sites();
        /// <summary>
        /// These delegates sit in static fields so they stay reachable while native code holds
        /// them; a delegate marshalled as a function pointer is not kept alive by the native side.
        /// </summary>
        static readonly SdpProxyWrapper.VpnCtrlCallback vpnCtrlCallback = new SdpProxyWrapper.VpnCtrlCallback(VpnProxySiteHandlerControlPacket);
        static readonly SdpProxyWrapper.VpnCloseCallback vpnCloseCallback = new SdpProxyWrapper.VpnCloseCallback(VpnProxySiteClose);
        static readonly SdpProxyWrapper.ProxyLogCallback proxyLogCallback = new SdpProxyWrapper.ProxyLogCallback(ProxyLog);
        static readonly SdpProxyWrapper.ProxyErrorCallback proxyErrorCallback = new SdpProxyWrapper.ProxyErrorCallback(ProxyError);
        static readonly SdpProxyWrapper.ProxyPacCallback proxyPacCallback = new SdpProxyWrapper.ProxyPacCallback(ProxyPacUpdated);
        /// <summary>
        /// Sites that connected and were added as engine gateways, keyed by site name; Redeploy's
        /// wait loop polls its count, and access locks on the dictionary itself.
        /// </summary>
        readonly Dictionary<string, VpnProxySite> _vpnProxySites = new Dictionary<string, VpnProxySite>();
        /// <summary>
        /// Guards test-and-set of _redeploying, so Restart can check and claim the flag in one
        /// step.
        /// </summary>
        readonly object _redeployLock = new object();
        /// <summary>
        /// Native engine instance created in the constructor; the route helpers do nothing while it
        /// is zero.
        /// </summary>
        readonly IntPtr _proxyPtr;
        /// <summary>
        /// Handle to this device, passed to native code as the error and close callback parameter;
        /// VpnProxySiteClose turns it back into the device.
        /// </summary>
        readonly GCHandle _proxyHandle;
        readonly Thread _sdpProxyThread;
        /// <summary>
        /// PAC script built from the OS proxy settings at construction and handed to the engine as
        /// its current script.
        /// </summary>
        readonly string _currentPacScript = string.Empty;
        /// <summary>
        /// Last policy PAC script pushed to the engine; Redeploy skips the push when the new script
        /// equals it and empties it when the policy has no PAC URL.
        /// </summary>
        string _enforcePacScript = string.Empty;
        /// <summary>
        /// Static because the static PAC callback uses it; constructing another device replaces it
        /// for all instances.
        /// </summary>
        static IProxyAutoConfig _proxyAutoConfig;
        /// <summary>
        /// Last accepted deployment inputs, compared in Deploy to skip repeats; _p12 and _ca are
        /// also passed to every site.Connect attempt.
        /// </summary>
        string _jsonDeployment;
        string _p12;
        string _ca;
        /// <summary>
        /// First non-null IPv4 and IPv6 addresses found across the deployment's sites, set by
        /// Redeploy and cleared by Logout.
        /// </summary>
        string _ip4, _ip6;
        bool _proxyRunning;
        /// <summary>
        /// Cleared by Logout(undeploy) to end the ConnectSite retry loops and make ReconnectSite
        /// return; Redeploy sets it again.
        /// </summary>
        bool _keepConnecting = true;
        /// <summary>
        /// Count of sites whose connect thread stopped on a certificate or CRL error; incremented
        /// with Interlocked from those threads and compared with the site count in Redeploy's wait
        /// loop.
        /// </summary>
        int _sitesGivenUp;
        /// <summary>
        /// OS proxy settings captured at construction, after any leftover engine PAC URL was
        /// cleared; Logout restores them unless a policy PAC URL is kept.
        /// </summary>
        static OsProxyConfig _currentOsProxyConfig = null;
        /// <summary>
        /// Last PAC URL reported by the engine; Redeploy applies it again once setup is done.
        /// </summary>
        static string _currentPacUrl = string.Empty;
        /// <summary>
        /// True while Redeploy configures the engine; ProxyPacUpdated still records the URL but
        /// leaves OS settings alone.
        /// </summary>
        static bool _proxyPacUpdateDisabled = false;

        /// <summary>
        /// The active deployment; connect threads and Redeploy compare its reference with the one
        /// they started with to see whether their deployment is still current.
        /// </summary>
        VpnDeployment _vpnDeployment;
        /// <summary>
        /// While true, VpnProxySiteClose does not reconnect a closed site; read without the lock
        /// through IsRedeploying.
        /// </summary>
        bool _redeploying = false;
        const string _debugName = "VPN Proxy Device";
        const string _dnsPolicyFallbackServer = "169.254.254.169"; // Using a hardcoded DNS Server that evsatix-proxy will aswer to in case a policy has been enabled but no
                                                                   // DNS Server has been provided with the Client Profile. Only a concern if no split DNS has been enabled

        public ProxyVpnDevice(IProxyAutoConfig proxyAutoConfig = null, string listenHost = "localhost", ushort listenPort = 3128, ushort listenPacScriptPort = 3198, sbyte maxListenPorts = 10)
        {
            // This handle is passed as the error and close callback parameter so native code can
            // refer back to this instance.
            _proxyHandle = GCHandle.Alloc(this);
            // Every later native call takes this pointer, so the engine must exist before the
            // listeners and callbacks are set.
            _proxyPtr = SdpProxyWrapper.sdp_proxy_new();

            // The proxy listener and the PAC server listener share one host; each gets its own
            // start port and the same maxListenPorts count.
            SdpProxyWrapper.sdp_proxy_set_listen_host(_proxyPtr, listenHost);
            SdpProxyWrapper.sdp_proxy_set_pac_listen_host(_proxyPtr, listenHost);
            SdpProxyWrapper.sdp_proxy_set_listen_port_range(_proxyPtr, listenPort, maxListenPorts);
            SdpProxyWrapper.sdp_proxy_set_pac_listen_port_range(_proxyPtr, listenPacScriptPort, maxListenPorts);
            // The log level goes over as an int, and ProxyLog casts it back to LogLevel.
            SdpProxyWrapper.sdp_proxy_set_logcallback(_proxyPtr, proxyLogCallback, (int)Log.Level);
            // ProxyError ignores this handle parameter and only logs the message.
            SdpProxyWrapper.sdp_proxy_set_errorcallback(_proxyPtr, proxyErrorCallback, (IntPtr)_proxyHandle);
            SdpProxyWrapper.sdp_proxy_set_paccallback(_proxyPtr, proxyPacCallback);
            _proxyRunning = false;

            _proxyAutoConfig = proxyAutoConfig ?? new NullProxyAutoConfig();
            _currentOsProxyConfig = _proxyAutoConfig.GetOsProxyConfig();
            if (_currentOsProxyConfig.AutoConfigUrl.StartsWith($"http://{listenHost}:") && _currentOsProxyConfig.AutoConfigUrl.Contains("/sdp_proxy_pac_"))
            {
                // Client crashed or was closed abruptly. No more PAC file served.
                _currentOsProxyConfig.AutoConfigUrl = "";
                _currentOsProxyConfig.IsAutoConfigUrlEnabled = false;
                _proxyAutoConfig.SetOsProxyConfig(_currentOsProxyConfig);
            }
            // The script is derived after the cleanup above, so a stale engine PAC URL never
            // becomes the engine's current script.
            _currentPacScript = _currentOsProxyConfig.GetProxyAutoConfigScript();
            SdpProxyWrapper.sdp_proxy_set_current_pac_script(_proxyPtr, _currentPacScript);
            // An upstream proxy is set only when the HTTP proxy is enabled and it is the only
            // proxy configured; server "proxy" with port 8080 becomes "proxy:8080".
            if (_currentOsProxyConfig.HttpProxy.IsEnabled && _currentOsProxyConfig.TotalProxies == 1)
            {
                Log.Info("Setting default proxy to use: " + _currentOsProxyConfig.HttpProxy.Server + ":" + _currentOsProxyConfig.HttpProxy.Port);
                SdpProxyWrapper.sdp_proxy_set_default_proxy(_proxyPtr, _currentOsProxyConfig.HttpProxy.Server + ":" + _currentOsProxyConfig.HttpProxy.Port);
            }

            if (!string.IsNullOrEmpty(_currentOsProxyConfig.ProxyOverride))
            {
                // ProxyOverride is split on ';' and each entry except the "<local>" token becomes
                // a no-proxy pattern; "*.corp;<local>" adds only "*.corp".
                foreach (var proxyOverrideHost in _currentOsProxyConfig.ProxyOverride.Split(';'))
                {
                    if (proxyOverrideHost != "<local>")
                    {
                        Log.Info("Not using any proxy for hostnames or IPs matching: " + proxyOverrideHost);
                        SdpProxyWrapper.sdp_proxy_add_noproxy_regexp(_proxyPtr, proxyOverrideHost);
                    }
                }
            }

            Log.Info("Running Evsatix Sdp Proxy");
            // A background thread, so the blocking sdp_proxy_run call in SdpProxyLoop does not
            // keep the process alive on exit.
            _sdpProxyThread = new Thread(SdpProxyLoop) { IsBackground = true };
            _sdpProxyThread.Start();
        }

        public event OnProxySiteStatusChangedDelegate? OnSiteStatusChanged;
        public event OnProxyControlChannelMessageReceivedDelegate? OnControlChannelMessageReceived;
        public event OnProxyControlChannelErrorReceivedDelegate? OnControlChannelErrorReceived;
        public string Ip6 => _ip6;
        public string Ip4 => _ip4;
        public bool IsRedeploying => _redeploying;


        /// <summary>
        /// Cleanup runs only if the loop thread is still marked running; stop comes first so
        /// sdp_proxy_run returns, then Join, so the native object is freed only after the loop no
        /// longer uses it.
        /// </summary>
        ~ProxyVpnDevice()
        {
            if (_proxyRunning && _proxyPtr != IntPtr.Zero)
            {
                Log.Info("Stopping SdpProxy Loop Thread.");
                // Ask SdpProxy thread to stop, join its thread and free SdpProxy
                SdpProxyWrapper.sdp_proxy_stop(_proxyPtr);
                Log.Info("Waiting for SdpProxy loop thread to stop.");
                _sdpProxyThread.Join();
                SdpProxyWrapper.sdp_proxy_free(_proxyPtr);
                Log.Info("SdpProxy loop thread stopped.");
            }
        }

        public void Connect() {
           // not implemented because this is device lives from vpn deployments
        }

        /// <summary>
        /// Control-packet callback; param is the weak site handle allocated in ConnectSite, and the
        /// gateway id is not used. The len bytes are copied into a managed array so the site never
        /// reads the native buffer.
        /// </summary>
        protected static void VpnProxySiteHandlerControlPacket(long id, IntPtr buf, int len, IntPtr param)
        {
            var target = GCHandle.FromIntPtr(param);
            var site = (VpnProxySite)target.Target;

            Log.Debug($"Vpn Control Packet Received on site: '{site.Name}' ControlPacketLen: {len}");
            byte[] msg = new byte[len];
            Marshal.Copy(buf, msg, 0, len);
            site.HandleControlPacket(msg, len, true);
        }

        /// <summary>
        /// Close callback; param is the device handle, and the gateway id finds the site in the
        /// registered map. A site already dropped from the map by a reset is ignored, as is any
        /// close while a redeploy runs.
        /// </summary>
        protected static void VpnProxySiteClose(long id, IntPtr param)
        {
            if (param != IntPtr.Zero)
            {
                var target = GCHandle.FromIntPtr(param);
                var device = (ProxyVpnDevice)target.Target;

                var site = device.GetProxySiteByVpnId(id);
                if (!device.IsRedeploying && site is not null)
                {
                    Log.Info("Vpn Site '" + site.Name + "' closed. Reconnecting.");
                    // Status goes to Down with empty gateway fields before ReconnectSite removes
                    // the gateway and starts a new connect thread.
                    device.SetSiteStatus(site.Name, "", "", "", VpnSiteStatus.Down, VpnErrorCode.None);
                    device.ReconnectSite(site);
                }
            }
        }

        /// <summary>
        /// Error callback from the engine; the handle parameter is not used.
        /// </summary>
        protected static void ProxyError(string message, IntPtr param)
        {
            Log.Error(_debugName.CreateCallerLog("Error: " + message));
        }
        /// <summary>
        /// Maps the engine's int level back to LogLevel; a null message is logged as empty, and an
        /// unknown level is logged as a warning that includes the message.
        /// </summary>
        protected static void ProxyLog(string message, int level)
        {
            switch ((LogLevel)level)
            {
                case LogLevel.Debug:
                    Log.Debug(_debugName.CreateCallerLog(message ?? ""));
                    break;
                case LogLevel.Dump:
                    Log.Dump(_debugName.CreateCallerLog(message ?? ""));
                    break;
                case LogLevel.Error:
                    Log.Error(_debugName.CreateCallerLog(message ?? ""));
                    break;
                case LogLevel.Fatal:
                    Log.Fatal(_debugName.CreateCallerLog(message ?? ""));
                    break;
                case LogLevel.Info:
                    Log.Info(_debugName.CreateCallerLog(message ?? ""));
                    break;
                case LogLevel.Trace:
                    Log.Trace(_debugName.CreateCallerLog(message ?? ""));
                    break;
                case LogLevel.Warn:
                    Log.Warn(_debugName.CreateCallerLog(message ?? ""));
                    break;
                default:
                    Log.Warn(_debugName.CreateCallerLog($"Invalid Log Level. Message: {message}"));
                    break;
            }
        }

        /// <summary>
        /// Called by the engine when its PAC URL changes and by Redeploy with the stored URL. An
        /// empty URL is ignored, so the stored one is never erased. The URL is stored even while
        /// updates are disabled so Redeploy can apply it afterwards.
        /// </summary>
        protected static void ProxyPacUpdated(string pacurl)
        {
            if (!string.IsNullOrEmpty(pacurl))
            {
                _currentPacUrl = pacurl;
                if (!_proxyPacUpdateDisabled)
                {
                    // Update system PAC
                    Log.Info("Updating per-user proxy settings to PAC Url: " + pacurl);
                    // Only the auto-config URL and its enabled flag are set; every other
                    // OsProxyConfig member keeps its default.
                    var newOsProxyConfig = new OsProxyConfig
                    {
                        AutoConfigUrl = pacurl,
                        IsAutoConfigUrlEnabled = true
                    };
                    _proxyAutoConfig.SetOsProxyConfig(newOsProxyConfig);
                }
            }
        }

        /// <summary>
        /// Linear scan by the engine's gateway id; returns null when no registered site has that
        /// id, as after a reset cleared the map.
        /// </summary>
        public VpnProxySite GetProxySiteByVpnId(long id)
        {
            lock (_vpnProxySites)
            {
                foreach (var site in _vpnProxySites)
                {
                    if (site.Value.ProxySiteId == id)
                    {
                        return site.Value;
                    }
                }
            }
            return null;
        }

        #region Implement Base Class VpnDevice
        /// <summary>
        /// No packet path exists on this device; every call logs and returns true.
        /// </summary>
        public bool WritePacket(byte[] pkt, int len)
        {
            Log.Info("WritePacket: Do Nothing");
            return true;
        }
        /// <summary>
        /// Does nothing without a deployment, so a close callback arriving after Logout does not
        /// repopulate the table.
        /// </summary>
        public void SetSiteStatus(string site, string gatewayId, string gatewayHost, string gatewayIp, VpnSiteStatus status, VpnErrorCode vpnErrorCode)
        {
            if (_vpnDeployment == null)
            {
                return;
            }
            Log.Info($"Update Site Status '{site}' - Status: {status}");

            lock (_sites)
            {
                // Entries from ConvertToSiteStatus overwrite the table by key, and the event fires
                // inside the lock, so no other thread changes the table while handlers run.
                foreach (var entry in SiteConfigToDeploy.ConvertToSiteStatus(site, gatewayId, gatewayHost, gatewayIp, status, vpnErrorCode))
                {
                    _sites.Statuses[entry.Key] = entry.Value;
                }
                OnSiteStatusChanged?.Invoke(_sites, _ip4, _ip6);
            }
        }

        /// <summary>
        /// Accepts a deployment and runs Redeploy synchronously; any null argument is rejected with
        /// a warning. Unlike Restart, it does not return when a redeploy is already running.
        /// </summary>
        public void Deploy(string deploymentJson, string p12, string ca)
        {
            // deployment from network driver is always empty
            if (deploymentJson == null || p12 == null || ca == null)
            {
                Log.Warn("Got bad deployment " + deploymentJson + " * " + ca);
                return;
            }

            // The _vpnDeployment check lets identical inputs deploy again after Logout cleared the
            // deployment.
            if (_vpnDeployment != null && deploymentJson == _jsonDeployment && p12 == _p12 && ca == _ca)
            {
                return;
            }

            var vpnDeployment = Serializer.ToObject<VpnDeployment>(deploymentJson);

            // A deployment whose parsed object Equals the current one is skipped even if its JSON
            // text differs.
            if (vpnDeployment.Equals(_vpnDeployment))
            {
                return;
            }

            lock (_redeployLock)
            {
                _redeploying = true;
            }
            // The flag is cleared in finally, so an exception thrown from Redeploy still lets
            // close callbacks reconnect sites.
            try
            {
                _p12 = p12;
                _ca = ca;
                _jsonDeployment = deploymentJson;
                _vpnDeployment = vpnDeployment;

                Redeploy();
            }
            finally
            {
                lock (_redeployLock)
                {
                    _redeploying = false;
                }
            }
        }

        public void SendToServer(VpnDriverControlChannelMessageContract contract)
        {
            // Only the logged copy is masked: a quoted key among the three token names, the
            // characters up to the next quote, then a quoted value are replaced, so "claimsToken":
            // "abc" logs as "claimsToken":"*". The message actually sent is serialized unmasked.
            string maskedJson = Regex.Replace(contract.ToJson(), "\"(claimsToken|entitlementToken|untrustedClaimsToken)\"[^\"]*\"[^\"]*\"", "\"$1\":\"*\"");
            bool sent = false;
            lock (_vpnProxySites)
            {
                // The indexer throws KeyNotFoundException when SiteId names no registered site,
                // for example one that has not connected yet.
                var site = _vpnProxySites[contract.SiteId];
                Log.Debug("SendToServer / " + site.Name + " : " + maskedJson);
                // The send runs under the map lock, so a Logout or Redeploy clearing the map waits
                // for it to finish.
                sent = site.SendTo(contract.Message.ToJson());
            }
            // A failed send is reported to subscribers by site id.
            if (!sent)
            {
                OnControlChannelErrorReceived?.Invoke(contract.SiteId);
            }
        }

        /// <summary>
        /// Parses a reply string into a JsonNode and raises it to subscribers under the given site
        /// name.
        /// </summary>
        public void SendTo(string site, string msg)
        {
            Log.Debug("SendTo reply " + msg);

            var jsonNode = Serializer.ToObject<JsonNode>(msg);

            OnControlChannelMessageReceived?.Invoke(site, jsonNode);
        }

        /// <summary>
        /// Reconnects every site of the current deployment on a separate thread and returns at
        /// once; the thread is not marked background.
        /// </summary>
        public void Restart()
        {
            Log.Info("Restarting connection with all sites");

            lock (_redeployLock)
            {
                // Test and set happen under one lock, so overlapping Restart calls start only one
                // worker.
                if (_redeploying)
                {
                    // already redeploying
                    return;
                }
                _redeploying = true;
            }

            var thread = new Thread(() =>
            {
                try
                {
                    // With undeploy false, Logout only logs, so the gateways and map are cleared
                    // by Redeploy's reset instead; Redeploy(false) keeps the existing status
                    // entries.
                    Logout(undeploy: false);
                    Thread.Sleep(1000);
                    Redeploy(false);
                }
                finally
                {
                    lock (_redeployLock)
                    {
                        _redeploying = false;
                    }
                }
            });
            thread.Start();
        }

        /// <summary>
        /// With undeploy false, only the two log lines run. With undeploy true and a deployment
        /// present, the deployment fields are cleared first, so connect threads and Redeploy's wait
        /// loop see the deployment as ended and ReconnectSite stops.
        /// </summary>
        public void Logout(bool undeploy = true)
        {
            Log.Info($"Logout undeploy={undeploy}");

            if (undeploy && _vpnDeployment != null)
            {
                var vpnDeployment = _vpnDeployment;
                _vpnDeployment = null;
                _p12 = null;
                _ca = null;
                _jsonDeployment = null;
                _ip4 = null;
                _ip6 = null;
                _keepConnecting = false;

                // Locks on the captured deployment's Sites list; only sites present in the
                // registered map are torn down.
                lock (vpnDeployment?.Sites)
                {
                    Log.Debug("Sites Logout");
                    foreach (var site in vpnDeployment?.Sites ?? new())
                    {
                        if (_vpnProxySites.ContainsKey(site.Name))
                        {
                            var tunnel = _vpnProxySites[site.Name];
                            if (tunnel is not null)
                            {
                                Log.Info("Unregistering site '" + site.Name + "' from SdpProxy");
                                // The gateway is removed from the engine before the site logs out
                                // and closes its tunnel, with the same 500 ms pause ReconnectSite
                                // uses.
                                SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, tunnel.ProxySiteId);
                                Thread.Sleep(500);
                                tunnel.Logout();
                                tunnel.CloseTunnel(deploymentWillEnd: true);
                            }
                        }
                    }
                }
                // Statuses are marked Disconnected and published before the table is cleared, so
                // subscribers get a last state for each site; _ip4 and _ip6 are already null in
                // that event.
                MarkAllSitesDown();
                // The reset runs under the status lock, and the map is cleared under its own lock.
                lock (_sites)
                {
                    _sites.Statuses.Clear();
                    // The engine forgets this deployment's routes and DNS too; the next Deploy starts clean.
                    SdpProxyWrapper.sdp_proxy_reset(_proxyPtr);
                    lock (_vpnProxySites)
                    {
                        _vpnProxySites.Clear();
                    }
                }
                // System settings/OS Proxy reset
                if (vpnDeployment.ProxyAutoConfigUrlPersist && !string.IsNullOrEmpty(vpnDeployment.ProxyAutoConfigUrl))
                {
                    Log.Info($"Leaving policy enforced settings to Proxy Auto Config Url: '{vpnDeployment.ProxyAutoConfigUrl}'");
                    var newOsProxyConfig = new OsProxyConfig
                    {
                        IsAutoConfigUrlEnabled = true,
                        AutoConfigUrl = vpnDeployment.ProxyAutoConfigUrl
                    };
                    _proxyAutoConfig.SetOsProxyConfig(newOsProxyConfig);
                }
                else
                {
                    Log.Info("Restoring OS Proxy Settings.");
                    _proxyAutoConfig.SetOsProxyConfig(_currentOsProxyConfig);
                }
            }
            Log.Info("Logout finished");
        }
        #endregion

        /// <summary>
        /// Keeps every entry but clears host and IP, sets Disconnected with no error, then
        /// publishes the table.
        /// </summary>
        void MarkAllSitesDown()
        {
            lock (_sites)
            {
                foreach (var status in _sites.Statuses)
                {
                    status.Value.Host = null;
                    status.Value.Ip = null;
                    status.Value.Status = SiteStatus.Disconnected;
                    status.Value.VpnErrorCode = VpnErrorCode.None;
                }
                OnSiteStatusChanged?.Invoke(_sites, _ip4, _ip6);
            }
        }

        /// <summary>
        /// newSites true (from Deploy) rebuilds the status table with one fresh entry per site
        /// name; false (from Restart) keeps the existing entries. The deployment reference is
        /// captured so a Logout or new Deploy during the wait can be detected.
        /// </summary>
        void Redeploy(bool newSites = true)
        {
            if (_vpnDeployment == null)
            {
                Log.Warn("Deploy nothing");
                return;
            }
            var deployment = _vpnDeployment;

            lock (_sites)
            {
                if (newSites)
                {
                    _sites.Statuses.Clear();
                    foreach (var site in _vpnDeployment.Sites)
                    {
                        _sites.Statuses[site.Name] = new SiteStatus();
                    }
                }
            }
            Log.Info($"Deploying {_vpnDeployment.Sites.Count} sites");

            string ip4 = null;
            string ip6 = null;
            _keepConnecting = true;
            _sitesGivenUp = 0;
            // The engine is reset only when sites from an earlier deployment are still registered,
            // which drops their gateways, routes and DNS before the new sites connect.
            if (_vpnProxySites.Count > 0)
            {
                // SdpProxy reset, because policy changed
                SdpProxyWrapper.sdp_proxy_reset(_proxyPtr);
                lock (_vpnProxySites)
                {
                    _vpnProxySites.Clear();
                }
            }

            foreach (var site in _vpnDeployment.Sites)
            {
                // ??= keeps the first non-null address; with site A having no Ip4 and site B
                // having one, B's Ip4 is used.
                ip4 ??= site.Ip4;
                ip6 ??= site.Ip6;

                Log.Info($"Site '{site.Name}' Dynamic routes: {site.EntitlementBasedRouting}");
                var vpnProxySite = new VpnProxySite(site, this);
                // ReconnectSite on a new VpnProxySite only starts its connect thread when its
                // ProxySiteId is -1, then pauses 50 ms.
                ReconnectSite(vpnProxySite);
                _ip4 = ip4;
                _ip6 = ip6;
            }

            Log.Info("Allocated IPv4: " + _ip4 + " IPv6: " + _ip6);

            // Engine PAC updates during setup are recorded but not written to the OS until DNS is
            // configured.
            _proxyPacUpdateDisabled = true;
            bool loop = true;
            while (loop)
            {
                // Wait until at least one site is connected, every site has given up or the
                // deployment has ended, before proceeding to Dns handling
                lock (_vpnProxySites)
                {
                    // With 3 sites, none registered and 2 given up, the loop continues; when the
                    // third gives up, 3 < 3 is false and DNS setup runs with no site connected.
                    // The check comes before each 500 ms sleep, so the exit lags by up to that
                    // long.
                    loop = _vpnProxySites.Count == 0 && _sitesGivenUp < deployment.Sites.Count && ReferenceEquals(_vpnDeployment, deployment);
                }
                Thread.Sleep(500);
            }
            // A Logout or newer Deploy replaced the deployment during the wait, so the rest of the
            // setup is skipped.
            if (!ReferenceEquals(_vpnDeployment, deployment))
            {
                Log.Info("Deployment had been aborted.");
                return;
            }

            bool has_dns_name = false;
            bool have_search_domain = false;

            var dnsServers = new List<string>();
            var internalDNSSearchDomains = new List<string>();

            // only config for known v4 dns servers
            foreach (string dns in _vpnDeployment.DnsServers ?? new List<string>())
            {
                // An address containing ':' is taken as IPv6 and skipped, as is every server when
                // no site supplied an IPv4 address.
                if (dns.IndexOf(':') == -1 && _ip4 is not null) // No IPv6 support on Windows driver yet.
                {
                    SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, dns);
                    dnsServers.Add(dns);
                    Log.Info("Default DNS Server: " + dns);
                }
            }

            // and domains to search
            foreach (string searchDomain in _vpnDeployment.SearchDomains ?? new List<string>())
            {
                string dnsIp = string.Empty;
                string domain = searchDomain;
                // Entries starting "dns.server." carry a server before the domain; other entries
                // keep an empty dnsIp and are plain search domains.
                if (searchDomain.StartsWith("dns.server."))
                {
                    // dns server may have port embedded 'dns.server.IP.PORT.DOMAIN'
                    has_dns_name = true;
                    int domain_pos = "dns.server.".Length;
                    if (searchDomain.IndexOf(':', domain_pos) == -1)
                    {
                        // IPv4 with port is 'dns.server.X.X.X.X.DOMAIN'. Searching for 5th '.' should find DNS server
                        int count = 0;
                        int dot = domain_pos;
                        while (count < 4 && (dot = searchDomain.IndexOf('.', dot + 1)) != -1)
                        {
                            count += 1;
                        }

                        domain = searchDomain.Substring(dot + 1);
                        dnsIp = searchDomain.Substring(domain_pos, dot - domain_pos);
                        // The whole raw entry, not just the domain, goes to the list handed to the
                        // DNS rewriter.
                        internalDNSSearchDomains.Add(searchDomain);
                    }
                    else
                    {
                        // IPv6 with port is 'dns.server.x:x:x:x:x:x:x:x.DOMAIN'
                        int host_end = searchDomain.IndexOf('.', domain_pos);
                        if (host_end != -1)
                        {
                            domain = searchDomain.Substring(host_end + 1);
                            dnsIp = searchDomain.Substring(domain_pos, host_end - domain_pos);
                            internalDNSSearchDomains.Add(searchDomain);
                        }
                        else
                        {
                            domain = string.Empty;
                            Log.Warn("Invalid DNS Search Domain: " + searchDomain);
                        }
                    }
                }

                // "default" with a server adds that server as a default DNS server and "nxdomain"
                // with a server is skipped; either name without a server is added as an ordinary
                // search domain.
                if (domain != string.Empty)
                {
                    if (domain == "default" && dnsIp != string.Empty)
                    {
                        Log.Info("Found special DNS domain .default");
                        Log.Info("Default DNS Server: " + dnsIp);
                        SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, dnsIp);
                        dnsServers.Add(dnsIp);
                    }
                    else if (domain == "nxdomain" && dnsIp != string.Empty)
                    {
                        Log.Info("Skipping special DNS domain .nxdomain");
                    }
                    else
                    {
                        have_search_domain = true;
                        SdpProxyWrapper.sdp_proxy_add_dns_search_domain(_proxyPtr, domain);
                        if (dnsIp != string.Empty)
                        {
                            Log.Info("DNS Server " + dnsIp + " will be used for Domain: " + domain);
                        }
                        else
                        {
                            Log.Info("DNS Domain " + domain + " added");
                        }
                    }
                }
            }

            // Handle Client Policies with Search Domains but no Dns Server configured
            // In those cases, use any hardcoded dns server to force all Dns traffic
            // to Dns Proxy service. That will cause Evsatix to do a brute force to find correct DNS Server
            if (dnsServers.Count == 0 & have_search_domain && _ip4 is not null) // No IPv6 support on Windows Driver yet
            {
                Log.Info($"No default DNS Server configured. Using fallback DNS Server: {_dnsPolicyFallbackServer}");
                SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, _dnsPolicyFallbackServer);
                dnsServers.Add(_dnsPolicyFallbackServer);
            }

            var allDnsServers = string.Join(",", dnsServers);
            var allInternalDnsSearchDomains = string.Join(",", internalDNSSearchDomains);
            // The rewriter is set up whenever a "dns.server." entry was seen, including one that
            // failed to parse.
            if (has_dns_name)
            {
                SdpProxyWrapper.sdp_proxy_setup_dns_rewriter(_proxyPtr, allDnsServers, allInternalDnsSearchDomains);
            }

            // Config is done. Generate the PAC file and update System's only if PAC url is not configured from configuration.
            _proxyPacUpdateDisabled = false;
            
            // Update PAC URL in the operating system level to use the embedded PAC when present
            ProxyPacUpdated(_currentPacUrl);

            // The policy URL is turned into a PAC script and pushed to the engine only when it
            // differs from the last one pushed; without a policy URL the memo is emptied, so a
            // later policy with the same URL pushes again.
            if (!string.IsNullOrEmpty(_vpnDeployment.ProxyAutoConfigUrl))
            {
                // Policy enforced settings to PAC Url
                Log.Info("Using Proxy Auto Config URL from policy: " + _vpnDeployment.ProxyAutoConfigUrl);

                var newOsProxyConfig = new OsProxyConfig
                {
                    IsAutoConfigUrlEnabled = true,
                    AutoConfigUrl = _vpnDeployment.ProxyAutoConfigUrl
                };
                var pacScript = newOsProxyConfig.GetProxyAutoConfigScript();
                Log.Debug("Pac File Content " + pacScript);
                if (_enforcePacScript != pacScript)
                {
                    SdpProxyWrapper.sdp_proxy_update_current_pac_script(_proxyPtr, pacScript);
                    _enforcePacScript = pacScript;
                }
            }
            else
            {
                _enforcePacScript = string.Empty;
            }
        }

        /// <summary>
        /// Returns at once once Logout stopped connecting. A registered site (id not -1) has its
        /// gateway removed, its id reset to -1 and its tunnel closed first; its map entry stays
        /// until ConnectSite replaces it by name.
        /// </summary>
        public void ReconnectSite(VpnProxySite site)
        {
            if (!_keepConnecting)
            {
                return;
            }
            if (site.ProxySiteId != -1)
            {
                SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, site.ProxySiteId);
                Thread.Sleep(500);
                site.ProxySiteId = -1;
                site.CloseTunnel(true);
                Log.Info("Reconnecting to Site: '" + site.Name + "'");
            }

            var thread = new Thread(() =>
            {
                ConnectSite(site);
            }) { IsBackground = true };
            thread.Start();
            // Successive calls from Redeploy's loop start their connect threads at least 50 ms
            // apart.
            Thread.Sleep(50);
        }

        void ConnectSite(VpnProxySite site)
        {
            // Retries every 2 s until the site connects, its deployment ends (Logout, or another
            // deployment), or a certificate or CRL error ends retries for this site.
            var deployment = _vpnDeployment;
            while (_keepConnecting)
            {
                if (_vpnDeployment is null || !ReferenceEquals(_vpnDeployment, deployment))
                {
                    Log.Info("Deployment had been aborted. Aborting connection to site " + site.Name);
                    break;
                }
                // _p12 and _ca are read on every attempt, so each retry uses the current
                // credentials.
                var err = site.Connect(_p12, _ca);
                if (err == VpnErrorCode.None)
                {
                    Log.Info("Site '" + site.Name + "' connected. Registering in SdpProxy");

                    // These handles become the callback parameters read back in
                    // VpnProxySiteHandlerControlPacket and VpnProxySiteClose. The site's handle is
                    // weak: the site map keeps a registered site alive, and a dropped one is not rooted.
                    var siteHandle = GCHandle.Alloc(site, GCHandleType.Weak);
                    // The engine's returned id becomes ProxySiteId, which GetProxySiteByVpnId and
                    // the route calls use; a null name or address is passed as an empty string.
                    site.ProxySiteId = SdpProxyWrapper.sdp_proxy_add_gateway(_proxyPtr, site.Name ?? "",
                                                                             site.Ip4 ?? "", site.Ip6 ?? "",
                                                                             site.Tunnel,
                                                                             vpnCtrlCallback, (IntPtr)siteHandle,
                                                                             vpnCloseCallback, (IntPtr)_proxyHandle);
                    Log.Info("Site '" + site.Name + "' registered in SdpProxy");
                    lock (_vpnProxySites)
                    {
                        // The site enters the map only after its gateway exists, so Redeploy's
                        // wait ends only once the engine can use it; an earlier entry with the
                        // same name is replaced.
                        _vpnProxySites[site.Name] = site;
                    }
                    Log.Info("Registering routes for '" + site.Name + "'");
                    foreach (string route in site.Routes)
                    {
                        var routeSplit = route.Split('/');
                        if ((routeSplit[0].IndexOf(':') == -1 && site.Ip4 != null)
                            || (routeSplit[0].IndexOf(':') != -1 && site.Ip6 != null))
                        {
                            AddSiteRoute(site.ProxySiteId, route);
                            Log.Debug("Site '" + site.Name + "' Static route: " + route);
                        }
                    }

                    foreach (string route in site.ExcludedRoutes)
                    {
                        var routeSplit = route.Split('/');
                        if ((routeSplit[0].IndexOf(':') == -1 && site.Ip4 != null)
                            || (routeSplit[0].IndexOf(':') != -1 && site.Ip6 != null))
                        {
                            AddSiteExcludedRoute(site.ProxySiteId, route);
                            Log.Debug("Site '" + site.Name + "' Excluded route: " + route);
                        }
                    }
                    // Dynamic routes go to the engine as ordinary routes.
                    foreach (string route in site.DynamicRoutes)
                    {
                        var routeSplit = route.Split('/');
                        if ((routeSplit[0].IndexOf(':') == -1 && site.Ip4 != null)
                            || (routeSplit[0].IndexOf(':') != -1 && site.Ip6 != null))
                        {
                            AddSiteRoute(site.ProxySiteId, route);
                            Log.Debug("Site '" + site.Name + "' Dynamic route: " + route);
                        }
                    }

                    break;
                }

                // Failed to connect.
                if (err == VpnErrorCode.BadClientCertificate ||
                    err == VpnErrorCode.BadServerCertificate ||
                    err == VpnErrorCode.BadCACertificate ||
                    err == VpnErrorCode.ServerNameError ||
                    err == VpnErrorCode.CrlMissing ||
                    err == VpnErrorCode.CrlCertRevoked)
                {
                    Log.Warn("Unrecoverable SSL Error while connecting with site. Aborting site connection");
                    Interlocked.Increment(ref _sitesGivenUp);
                    return;
                }
                Thread.Sleep(2000);
            }
        }

        public void AddSiteRoute(long siteId, string route)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                var routeSplit = route.Split('/');
                Log.Debug($"Adding route {route} through site {siteId}");
                SdpProxyWrapper.sdp_proxy_add_route(_proxyPtr, routeSplit[0], routeSplit[1], siteId);
            }
        }

        /// <summary>
        /// Same split as AddSiteRoute, registering the prefix as excluded for this gateway.
        /// </summary>
        public void AddSiteExcludedRoute(long siteId, string route)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                var routeSplit = route.Split('/');
                Log.Debug($"Adding Excluded route {route} through site {siteId}");
                SdpProxyWrapper.sdp_proxy_add_excluded_route(_proxyPtr, routeSplit[0], routeSplit[1], siteId);
            }
        }

        /// <summary>
        /// Same split as AddSiteRoute, removing the route from the given gateway.
        /// </summary>
        public void RemoveSiteRoute(long siteId, string route)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                var routeSplit = route.Split('/');
                Log.Debug($"Removing route {route} from site {siteId}");
                SdpProxyWrapper.sdp_proxy_del_route(_proxyPtr, routeSplit[0], routeSplit[1], siteId);
            }
        }

        /// <summary>
        /// Same split as AddSiteRoute, removing an excluded prefix from the given gateway.
        /// </summary>
        public void RemoveSiteExcludedRoute(long siteId, string route)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                var routeSplit = route.Split('/');
                Log.Debug($"Removing Excluded route {route} from site {siteId}");
                SdpProxyWrapper.sdp_proxy_del_excluded_route(_proxyPtr, routeSplit[0], routeSplit[1], siteId);
            }
        }

        /// <summary>
        /// Runs on the background thread started by the constructor and blocks inside sdp_proxy_run
        /// until the engine stops. The running flag is what the finalizer checks before stopping
        /// the engine.
        /// </summary>
        void SdpProxyLoop()
        {
            _proxyRunning = true;
            if (_proxyPtr != IntPtr.Zero)
            {
                if (SdpProxyWrapper.sdp_proxy_run(_proxyPtr) != 0)
                {
                    // A non-zero result throws on this background thread, where an unhandled
                    // exception ends the process under the default .NET policy.
                    throw new ApplicationException("SdpProxy Aborted!");
                }
            }

            _proxyRunning = false;
        }
    }
}
