using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Servers;
using Servers.Settings;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Gateway.Factory;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Provider;
using Shared.Client.Tokens;
using Shared.Proxy;

namespace Shared.Tests;

/// <summary>
/// Signed in at the controller stand-in, the client deploys its entitled sites on the proxy VPN driver (TLS shim and
/// proxy engine stand-ins) and logs in to the gateway stand-in over each site's control channel.
/// </summary>
public class SiteDeploymentTests(GatewayStandInFixture standIn) : IClassFixture<GatewayStandInFixture>
{
    [Fact]
    public async Task EntitledSitesComeUpGoDownWithTheGatewayAndComeBack()
    {
        using var client = await standIn.SignInAsync();
        // A concurrent queue, because the gateway may raise OnLogin on its own threads while the
        // test reads Count.
        var logins = new ConcurrentQueue<string>();
        Action<string, string> recordLogin = (site, user) => logins.Enqueue($"{site}/{user}");
        // The handler is kept in a variable so it can be attached again to the new gateway after
        // the restart.
        standIn.Gateway.OnLogin += recordLogin;
        using var deployment = new Deployment();

        var deviceClaims = new DeviceClaimsTokenConsumer();
        deviceClaims.Update(new DeviceClaimsToken(new Dictionary<string, object> { ["os"] = "tests" }));
        // A device-claims token is fed in before the factory is built so gateway logins have
        // claims to send.
        var factory = new GatewayLogicFactory(deployment.Communication, client.Tokens, deviceClaims, new NotSuspended(), null, null);
        using var sites = new SiteConnectionLogic(deployment.Driver, deployment.Monitor, client.Tokens, client.Certificates, factory,
            ClientAppSource.FromApplicationVersion());
        var up = false;
        // Each WaitUntil poll runs one synchronous pass of the site logic and records whether it
        // reports the sites as up.
        deployment.Pass = () => up = sites.ProcessAsync(Time.Now).Result;

        // Waits for both site logins, a pong on each control channel, site logic up, and the DNS
        // servers and PAC URL in the proxy tables.
        deployment.WaitUntil(() => logins.Count == 2 && standIn.Gateway.PongCount == 2 && up &&
                                   deployment.Tables.DnsServers.Count > 0 && deployment.Tables.PacUrl != "");
        // Order() is applied because the two sites may log in in either order.
        Assert.Equal(new[] { "Site A/alice", "Site B/alice" }, logins.Order());
        var tables = deployment.Tables;
        Assert.Equal(new[] { "10.10.0.0/16", "10.20.0.0/16" }, tables.Routes.Select(r => $"{r.Address}/{r.Prefix}").Order());
        // Only Site A defines DNS servers and search domains in the fixture, so only its values
        // are expected.
        Assert.Equal(new[] { "10.10.0.53" }, tables.DnsServers);
        Assert.Equal(new[] { "site-a.test" }, tables.DnsSearchDomains);
        using (var http = new HttpClient())
        {
            // The PAC file is fetched from the URL the proxy engine publishes; Site B's /16 route
            // is expected to appear as an address and mask test.
            var pac = await http.GetStringAsync(tables.PacUrl);
            Assert.Contains("isInNet(ip, \"10.20.0.0\", \"255.255.0.0\")", pac);
        }

        standIn.Gateway.Dispose();
        // With the gateway gone, both sites must be reported unreachable and the site logic must
        // stop reporting up.
        deployment.WaitUntil(() => deployment.Monitor.UnreachableSites.Count == 2 && !up);

        standIn.RestartGateway();
        // RestartGateway creates a new GatewayServer, so the login handler must be attached to
        // that instance.
        standIn.Gateway.OnLogin += recordLogin;
        deployment.WaitUntil(() => logins.Count == 4 && up);

        // Pass is cleared first so no site-logic pass redeploys sites while undeploying is
        // awaited.
        deployment.Pass = null;
        await sites.UndeployAsync();
        deployment.WaitUntil(() => standIn.Gateway.TunnelCount == 0);
        Assert.Empty(deployment.Monitor.Sites.Statuses);
        Assert.Empty(deployment.Tables.DnsSearchDomains);
    }

    [Fact]
    public async Task SearchDomainsNameTheirDnsServersAndOnlyDomainsGetTheFallbackServer()
    {
        using var client = await standIn.SignInAsync();
        using var deployment = new Deployment();
        // One entitled site is enough here; only the DNS handling is checked.
        var sites = client.Tokens.AuthorizationData.Tokens.Take(1).ToList();
        // Names of the form "dns.server.<address>.<domain>" carry a server for the domain after
        // the address; the expectations below show how each suffix is treated.
        string[] domains =
        [
            "corp.example", "dns.server.10.1.1.1.lab.example", "dns.server.10.2.2.2.default", "dns.server.10.3.3.3.nxdomain",
            "dns.server.fd00:1::1.v6.example"
        ];

        await deployment.Deploy(SiteConfig.Create(sites, client.Certificates.GetSpa, ["10.0.0.53", "fd00::53"], domains,
            client.Certificates.VpnCertificate, client.Certificates.CaCertificate));

        var tables = deployment.Tables;
        // Expected DNS servers: the first configured server and the server from the "default"
        // domain; the other configured server (IPv6) and the servers of the other named domains
        // are not expected here.
        Assert.Equal(new[] { "10.0.0.53", "10.2.2.2" }, tables.DnsServers);
        // Search domains: the plain domain and the domain part of the lab and v6 names; the
        // default and nxdomain names add none.
        Assert.Equal(new[] { "corp.example", "lab.example", "v6.example" }, tables.DnsSearchDomains);
        Assert.Equal("10.0.0.53,10.2.2.2", tables.DnsRewriterServers);
        // The DNS rewriter is expected to receive every domain except the first, unchanged and
        // comma-joined.
        Assert.Equal(string.Join(",", domains.Skip(1)), tables.DnsRewriterSearchDomains);

        // A second deploy with no DNS servers and a single plain domain replaces the first
        // configuration.
        await deployment.Deploy(SiteConfig.Create(sites, client.Certificates.GetSpa, [], ["only.example"],
            client.Certificates.VpnCertificate, client.Certificates.CaCertificate));

        // Tables is read again; the property queries the engine on each access.
        tables = deployment.Tables;
        // With no servers configured, only the fallback server is expected, while the rewriter
        // gets no server list.
        Assert.Equal(new[] { "169.254.254.169" }, tables.DnsServers);
        Assert.Equal(new[] { "only.example" }, tables.DnsSearchDomains);
        Assert.Equal("", tables.DnsRewriterServers);
    }

    [Fact]
    public async Task ADeploymentEndsWithoutSitesAndWhenUndeployedBeforeASiteConnects()
    {
        using var client = await standIn.SignInAsync();
        using var deployment = new Deployment();
        SiteConfig Config(List<EntitlementToken> sites) => SiteConfig.Create(sites, client.Certificates.GetSpa, [], [],
            client.Certificates.VpnCertificate, client.Certificates.CaCertificate);

        // With no sites, deploying must return on its own; the ten-second limit turns a hang into
        // a failure.
        await deployment.Deploy(Config([])).WaitAsync(TimeSpan.FromSeconds(10));

        // With the gateway stopped, no site can connect, so the next deploy blocks until
        // undeployed.
        standIn.Gateway.Dispose();
        try
        {
            var deploying = deployment.Deploy(Config(client.Tokens.AuthorizationData.Tokens));
            // Two statuses show both sites are being attempted before UnDeploy is called.
            deployment.WaitUntil(() => deployment.Monitor.Sites.Statuses.Count == 2);
            deployment.Driver.UnDeploy();
            // UnDeploy must release the blocked deploy within ten seconds.
            await deploying.WaitAsync(TimeSpan.FromSeconds(10));
        }
        finally
        {
            // The gateway is restarted even on failure, since the fixture is shared by the other
            // tests in the class.
            standIn.RestartGateway();
        }
    }

    /// <summary>
    /// A proxy VPN driver with its control channel transport and site monitor; Pass runs while waiting.
    /// </summary>
    private sealed class Deployment : IDisposable
    {
        /// <summary>
        /// Components are built in dependency order, each wrapping the driver, and the driver is
        /// connected before any site config is deployed.
        /// </summary>
        public Deployment()
        {
            Driver = new ProxyVpnDriver(new NullProxyAutoConfig());
            Communication = new VpnDriverCommunicationFactory(Driver);
            Monitor = new SiteStatusMonitor(Driver);
            Driver.Connect();
        }

        public ProxyVpnDriver Driver { get; }

        public VpnDriverCommunicationFactory Communication { get; }

        public SiteStatusMonitor Monitor { get; }

        /// <summary>
        /// Called on each WaitUntil poll while the condition is false; null means nothing is run.
        /// </summary>
        public Action Pass { get; set; }

        /// <summary>
        /// The proxy engine's tables (the driver keeps its device and the device its proxy handle to themselves).
        /// </summary>
        public SdpProxyWrapper.ProxyTables Tables
        {
            get
            {
                // The private field names are looked up by string; if one is missing GetField
                // returns null and the null-forgiving access throws.
                var device = typeof(ProxyVpnDriver).GetField("_proxyVpnDevice", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Driver);
                var proxy = (IntPtr)typeof(ProxyVpnDevice).GetField("_proxyPtr", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(device)!;
                // The tables are read from the engine on every access, so a stored copy does not
                // follow later deploys.
                return SdpProxyWrapper.sdp_proxy_get_tables(proxy);
            }
        }

        /// <summary>
        /// Deploying blocks until a site is connected, so it runs beside the test.
        /// </summary>
        public Task Deploy(SiteConfig config) => Task.Run(() => Driver.SynchronizeSiteConfig(config));

        /// <summary>
        /// Polls every 100 ms on the calling thread and fails the test once 30 seconds have passed
        /// without the condition holding.
        /// </summary>
        public void WaitUntil(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (!condition())
            {
                // The deadline is checked before each Pass, so a slow Pass can run once more just
                // before the failure.
                Assert.True(DateTime.UtcNow < deadline, "timed out");
                Pass?.Invoke();
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Disposes in reverse order of construction, the driver last since the monitor and
        /// transport were built on it.
        /// </summary>
        public void Dispose()
        {
            Monitor.Dispose();
            Communication.Dispose();
            Driver.Dispose();
        }
    }
}

/// <summary>
/// The controller stand-in with the gateway stand-in beside it, on free loopback ports: user alice, two sites.
/// </summary>
public sealed class GatewayStandInFixture : IAsyncLifetime
{
    /// <summary>
    /// One settings object, with Port 0 for a free port, is given to the controller and to every
    /// gateway instance, including restarted ones.
    /// </summary>
    private readonly GatewaySettings _gatewaySettings = new() { Port = 0 };

    public string Folder { get; } = Directory.CreateTempSubdirectory("gateway-standin-").FullName;

    public ControllerServer Controller { get; private set; }

    public GatewayServer Gateway { get; private set; }

    /// <summary>
    /// Built on each access from the controller's actual port, which is only known after it has
    /// started.
    /// </summary>
    public ControllerUrl Url => new($"127.0.0.1:{Controller.Port}");

    public async Task InitializeAsync()
    {
        var settings = new ControllerSettings
        {
            Port = 0,
            IdentityProviders = [new IdentityProviderSettings { Name = "local" }],
            Users = [new UserSettings { Username = "alice", Password = "secret-a" }],
            Sites =
            [
                new SiteSettings { Name = "Site A", Routes = ["10.10.0.0/16"], DnsServers = ["10.10.0.53"], DnsSearchDomains = ["site-a.test"] },
                new SiteSettings { Name = "Site B", Routes = ["10.20.0.0/16"] }
            ]
        };
        // The controller is created first because the gateway needs its CA and JWT signer to
        // accept the client's credentials.
        Controller = new ControllerServer(settings, _gatewaySettings, Folder);
        Gateway = new GatewayServer(Controller.Ca, Controller.Jwt, _gatewaySettings);
        // The gateway is started before the controller is started.
        Gateway.Start();
        await Controller.StartAsync();
    }

    /// <summary>
    /// A new gateway on the same port (the tokens name it).
    /// </summary>
    public void RestartGateway()
    {
        Gateway.Dispose();
        // The new instance replaces the old one, so event handlers attached to the old gateway are
        // lost.
        Gateway = new GatewayServer(Controller.Ca, Controller.Jwt, _gatewaySettings);
        Gateway.Start();
    }

    /// <summary>
    /// Each call builds a new client stack that trusts the controller by its CA fingerprint and
    /// signs in as alice with her password.
    /// </summary>
    internal async Task<ClientStack> SignInAsync()
    {
        var client = new ClientStack();
        var provider = client.Initialize(Url, Controller.Ca.Fingerprint);
        await client.LoginAsync(provider, Url, "alice", "secret-a");
        return client;
    }

    /// <summary>
    /// Stops the gateway, then the controller, then removes the controller's folder.
    /// </summary>
    public async Task DisposeAsync()
    {
        Gateway.Dispose();
        await Controller.DisposeAsync();
        Directory.Delete(Folder, true);
    }
}
