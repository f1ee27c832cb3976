/*
 * Drives GatewayLogic one Process pass at a time against an in-process scripted gateway, with the
 * real control channel factory between them, and checks which JSON-RPC requests reach the gateway.
 * ScriptedGateway records every request and answers each one that has an id at once, inside Send,
 * with whatever reply Accept or Error last set. A test therefore changes the gateway's answer
 * before the pass that should see it. FakeTokenProvider lets tests swap the claims token and
 * records refresh and token-id update requests. All tests share one clock that Pass advances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel.Factory;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Gateway;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Tests;

/// <summary>
/// GatewayLogic driven pass by pass against a scripted gateway behind the real control channel client.
/// </summary>
public class GatewayLogicTests
{
    /// <summary>
    /// Each test gets fresh instances, because xUnit builds a new test class object per test.
    /// </summary>
    private readonly FakeTokenProvider _tokens = new();
    private readonly DeviceClaimsTokenConsumer _deviceClaims = new();
    private readonly ScriptedGateway _gateway = new();
    private readonly RemedyRecorder _remedies = new();
    private readonly GatewayLogic _logic;
    private Time _now = Time.Now;

    public GatewayLogicTests()
    {
        // Device claims are present before the first pass, so the first login has them to send.
        _deviceClaims.Update(new DeviceClaimsToken(new Dictionary<string, object> { ["os"] = "tests" }));
        // The 3 given here is the API version that the first login is expected to carry.
        var factory = new ControlChannelFactory(3, "siteA", "gw1", "test", _gateway, _remedies, new NotSuspended(), _tokens,
            new ClientAppSource("tests", "1.0"), null);
        _logic = new GatewayLogic("siteA", "gw1", "test", factory, _tokens, _deviceClaims, new RetryTimerIncreasing(1, 30),
            new RetryTimerIncreasing(3, 10));
    }

    /// <summary>
    /// The default of 60 seconds is longer than any back-off these tests reach, so a pass after an
    /// error may retry. Tests pass 1 second when a retry must not be due yet.
    /// </summary>
    private void Pass(int seconds = 60)
    {
        _now += seconds;
        _logic.Process(_now);
    }

    /// <summary>
    /// Lists the method names in the order the gateway received them.
    /// </summary>
    private List<string> Methods => _gateway.Requests.Select(r => r["method"]!.ToString()).ToList();

    [Fact]
    public void TheFirstPassLogsInWithEveryToken()
    {
        Pass();

        var login = _gateway.Requests.Single();
        Assert.Equal(ControlChannelProtocol.Login, login["method"]!.ToString());
        Assert.Equal("claims-1", login["params"]![ControlChannelProtocol.ClaimsToken]!.ToString());
        Assert.Equal("entitlement-1", login["params"]![ControlChannelProtocol.EntitlementToken]!.ToString());
        // Only the presence of the untrusted claims token is checked, not its content.
        Assert.NotNull(login["params"]![ControlChannelProtocol.UntrustedClaimsToken]);
        Assert.Equal(3, login["params"]![ControlChannelProtocol.ApiVersion]!.GetValue<int>());
        Assert.True(_logic.IsConnected);
        Assert.False(_logic.NeedsUpdate);
    }

    [Fact]
    public void ANewClaimsTokenIsSentAsAnUpdate()
    {
        Pass();
        // Swapping the token raises OnClaimsTokenUpdated, and NeedsUpdate is expected to turn true
        // at once, before any pass.
        _tokens.SetClaimsToken("claims-2");
        Assert.True(_logic.NeedsUpdate);

        // A one-second pass is enough for the change to go out as updateTokens on the existing
        // session instead of a new login.
        Pass(1);

        Assert.Equal(new[] { "login", "updateTokens" }, Methods);
        Assert.Equal("claims-2", _gateway.Requests[1]["params"]![ControlChannelProtocol.ClaimsToken]!.ToString());
        Assert.False(_logic.NeedsUpdate);
    }

    [Fact]
    public void NewDeviceClaimsAreSentUnlessTheEntitlementTokensExpired()
    {
        Pass();
        // While the entitlement tokens are only expiring soon, changed device claims still go out
        // as an update.
        _tokens.EntitlementTokensValidity = TokenValidity.ExpiringSoon;
        _deviceClaims.Update(new DeviceClaimsToken(new Dictionary<string, object> { ["os"] = "changed" }));
        Pass(1);
        // Once the entitlement tokens have expired, a device-claims change must not even raise
        // NeedsUpdate.
        _tokens.EntitlementTokensValidity = TokenValidity.Expired;
        _deviceClaims.Update(new DeviceClaimsToken(new Dictionary<string, object> { ["os"] = "ignored" }));

        Assert.False(_logic.NeedsUpdate);
        Assert.Equal(new[] { "login", "updateTokens" }, Methods);
    }

    [Fact]
    public void AnInvalidClaimsTokenIsRefreshedOnceAndLoginWaitsForTheNewOne()
    {
        _gateway.Error(ControlChannelProtocol.ClaimsTokenInvalid, "jti-1");

        // The first pass sends the login and gets ClaimsTokenInvalid for token id jti-1.
        Pass();
        Assert.False(_logic.IsConnected);
        // The second pass asks the provider once to refresh jti-1 and sends no new login while the
        // old token is still current.
        Pass();
        Assert.Equal(new[] { "jti-1" }, _tokens.Refreshed);
        Assert.Single(_gateway.Requests);

        _gateway.Accept();
        // A new claims token together with an accepting gateway lets the next pass log in again.
        _tokens.SetClaimsToken("claims-2");
        Pass();
        Assert.Equal(2, _gateway.Requests.Count);
        Assert.True(_logic.IsConnected);
    }

    [Fact]
    public void AClaimsTokenInvalidTwiceInARowStopsTheRetries()
    {
        // With the refresh refused, the test expects one retry and then no more requests across
        // the four passes.
        _tokens.RefreshResult = false;
        _gateway.Error(ControlChannelProtocol.ClaimsTokenInvalid, "jti-1");

        Pass();
        Pass();
        Pass();
        Pass();

        Assert.Equal(2, _gateway.Requests.Count);
    }

    [Fact]
    public void TokensTheGatewayAsksToRenewGoToTheTokenProvider()
    {
        // Each renew error carries a token id that the logic passes to UpdateTokenId, entitlement
        // id first and claims id second.
        _gateway.Error(ControlChannelProtocol.NewEntitlementTokenRequired, "ent-jti");
        Pass();
        _gateway.Error(ControlChannelProtocol.NewClaimsTokenRequired, "jti-1");
        Pass();

        Assert.Equal(new[] { "ent-jti", "jti-1" }, _tokens.Updated);
        // The third pass sends nothing more, although UpdateTokenId returned true for jti-1.
        Pass();
        Assert.Equal(2, _gateway.Requests.Count);
    }

    [Fact]
    public void ALostSessionLogsInAgain()
    {
        Pass();
        _tokens.SetClaimsToken("claims-2");
        // SessionNotFound answers the updateTokens request. The next pass, once the gateway
        // accepts again, logs in from scratch.
        _gateway.Error(ControlChannelProtocol.SessionNotFound, null);
        Pass();
        _gateway.Accept();
        Pass();

        Assert.Equal(new[] { "login", "updateTokens", "login" }, Methods);
        Assert.True(_logic.IsConnected);
    }

    [Fact]
    public void AnIncompatibleApiVersionStopsTheRetries()
    {
        // After ApiVersionIncompatible the second pass sends nothing.
        _gateway.Error(ControlChannelProtocol.ApiVersionIncompatible, null);

        Pass();
        Pass();

        Assert.Single(_gateway.Requests);
        Assert.False(_logic.IsConnected);
    }

    [Fact]
    public void ARefusedLoginIsRetriedAfterTheBackOff()
    {
        _gateway.Error(ControlChannelProtocol.Rejected, null);
        Pass();
        Assert.False(_logic.IsConnected);

        // Half a second after the refusal, the back-off has not elapsed yet, so no retry is sent.
        _logic.Process(_now + new TimePassed(0.5));
        Assert.Single(_gateway.Requests);

        _gateway.Accept();
        // Two seconds after the refusal, the retry goes out.
        Pass(2);
        Assert.Equal(2, _gateway.Requests.Count);
        Assert.True(_logic.IsConnected);
    }

    [Fact]
    public void ALostTunnelGivesANewChannelAndLogin()
    {
        Pass();
        // Closing the channel marks it closed, and the next pass is expected to ask the factory
        // for a second channel and log in on it.
        _gateway.Channels[0].Close();

        Pass(1);

        Assert.Equal(2, _gateway.Channels.Count);
        Assert.Equal(new[] { "login", "login" }, Methods);
    }

    [Fact]
    public void UnreachableSitesAreSentAfterTheirTimer()
    {
        Pass();
        // The report is not sent on the next one-second pass; it goes out only by the pass six
        // seconds after the notice.
        _logic.NotifySitesUnreachableUpdated(new[] { "siteB" });

        Pass(1);
        Assert.Single(_gateway.Requests);
        Pass(5);

        var report = _gateway.Requests[1];
        Assert.Equal(ControlChannelProtocol.UnreachableSites, report["method"]!.ToString());
        // The report has no id, so it is a notification and the scripted gateway sends no answer.
        Assert.Null(report["id"]);
        Assert.Equal("siteB", report["params"]![ControlChannelProtocol.Sites]![0]!.ToString());
    }

    [Fact]
    public void ARemedyTheGatewayAsksForReachesTheRemedyConsumer()
    {
        // This error carries a remedy object under data, which the logic should hand to the remedy
        // consumer.
        _gateway.Reply = request => new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = request["id"]!.DeepClone(),
            ["error"] = new JsonObject
            {
                ["code"] = ControlChannelProtocol.RemedyRequired,
                ["message"] = "reason required",
                ["data"] = new JsonObject { [ControlChannelProtocol.Remedy] = new JsonObject { ["type"] = "reason" } }
            }
        };

        Pass();

        // The recorder reduces each remedy to site/gateway/type, so only the remedy's type is
        // checked.
        Assert.Equal("siteA/gw1/reason", Assert.Single(_remedies.Remedies));
        Assert.False(_logic.IsConnected);
    }

    /// <summary>
    /// A gateway answering each request at once through the reply function (accepting by default).
    /// </summary>
    private sealed class ScriptedGateway : ITextMessageCommunicationFactory
    {
        /// <summary>
        /// Every parsed request in send order, notifications included.
        /// </summary>
        public readonly List<JsonObject> Requests = new();
        /// <summary>
        /// Every channel the factory created, so a test can close one or count reconnects.
        /// </summary>
        public readonly List<Channel> Channels = new();
        /// <summary>
        /// Builds the answer to a request that has an id; the reply copies that id so the client
        /// can match it.
        /// </summary>
        public Func<JsonObject, JsonObject> Reply;

        /// <summary>
        /// The gateway accepts from the start, so tests only script the failures.
        /// </summary>
        public ScriptedGateway() => Accept();

        public void Accept() => Reply = request => new JsonObject { ["jsonrpc"] = "2.0", ["id"] = request["id"]!.DeepClone(), ["result"] = true };

        /// <summary>
        /// The token id goes under data.tokenId. A null token id is still written, as a JSON null.
        /// </summary>
        public void Error(int code, string tokenId) => Reply = request => new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = request["id"]!.DeepClone(),
            ["error"] = new JsonObject { ["code"] = code, ["message"] = $"error {code}", ["data"] = new JsonObject { ["tokenId"] = tokenId } }
        };

        /// <summary>
        /// Each call makes and records a new channel that shares this gateway's reply and request
        /// list.
        /// </summary>
        public ITextMessageCommunication CreateCommunication(string siteId, string gatewayName)
        {
            var channel = new Channel(this);
            Channels.Add(channel);
            return channel;
        }

        public sealed class Channel(ScriptedGateway gateway) : ITextMessageCommunication
        {
            public bool IsOpen => !IsClosed;

            public bool IsClosed { get; private set; }

            public event Action<string> OnMessageReceived;

            /// <summary>
            /// The answer is raised through OnMessageReceived before Send returns, so the client
            /// sees it on the same call stack and within the same pass.
            /// </summary>
            public bool Send(string message)
            {
                var request = (JsonObject)JsonNode.Parse(message)!;
                gateway.Requests.Add(request);
                if (request["id"] != null)
                {
                    OnMessageReceived?.Invoke(gateway.Reply(request).ToJsonString());
                }

                return true;
            }

            /// <summary>
            /// Close only sets a flag; IsOpen is derived from it, and nothing is reported to the
            /// client.
            /// </summary>
            public void Close() => IsClosed = true;

            public void Dispose() => Close();
        }
    }

    private sealed class RemedyRecorder : IRemedyConsumer
    {
        public readonly List<string> Remedies = new();

        public void ConsumeRemedy(string siteId, string gatewayName, JsonNode remedy) => Remedies.Add($"{siteId}/{gatewayName}/{remedy["type"]}");
    }
}

/// <summary>
/// A token provider holding one claims token and the entitlement token of siteA; records refresh and update asks.
/// </summary>
internal sealed class FakeTokenProvider : ITokenProvider
{
    /// <summary>
    /// Token ids passed to RefreshClaimsToken, in call order.
    /// </summary>
    public readonly List<string> Refreshed = new();
    /// <summary>
    /// Token ids passed to UpdateTokenId, in call order.
    /// </summary>
    public readonly List<string> Updated = new();
    /// <summary>
    /// The value RefreshClaimsToken returns; false refuses refreshes.
    /// </summary>
    public bool RefreshResult = true;

    public FakeTokenProvider()
    {
        ClaimsToken = new ClaimsToken("claims-1", new ClaimsTokenInfo { TokenId = "jti-1" });
        // The entitlement token expires an hour after construction and belongs to siteA, so
        // GetEntitlementToken finds it for that site.
        var entitlement = new EntitlementToken("entitlement-1",
            new EntitlementTokenInfo { TokenId = "ent-jti", Expires = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds() },
            new EntitlementSiteInfo { Name = "siteA" });
        AuthorizationData = new AuthorizationData(new List<EntitlementToken> { entitlement }, null, null, null);
    }

    public TokenValidity ClaimsTokenValidity { get; set; } = TokenValidity.Valid;

    public TokenValidity EntitlementTokensValidity { get; set; } = TokenValidity.Valid;

    public ClaimsToken ClaimsToken { get; set; }

    public AuthenticationData AuthenticationData { get; private set; }

    public AuthorizationData AuthorizationData { get; set; }

    public event Action<AuthenticationData> OnClaimsTokenUpdated;

    public event Func<AuthorizationData, Task> OnEntitlementTokensUpdated;

    public void SetClaimsToken(string token)
    {
        // The token id is derived from the token, so "claims-2" has id "jti-claims-2" and no
        // longer matches jti-1.
        ClaimsToken = new ClaimsToken(token, new ClaimsTokenInfo { TokenId = "jti-" + token });
        // Routing through UpdateAuthenticationData raises OnClaimsTokenUpdated for subscribers.
        UpdateAuthenticationData(new AuthenticationData(ClaimsToken, null, null, null, null, null, false, false, null, null, false));
    }

    public void UpdateAuthenticationData(AuthenticationData authenticationData)
    {
        AuthenticationData = authenticationData;
        OnClaimsTokenUpdated?.Invoke(authenticationData);
    }

    /// <summary>
    /// Does nothing, so the validity values stay as each test sets them.
    /// </summary>
    public void UpdateValidity(Time currentTime)
    {
    }

    public bool RefreshClaimsToken(string tokenId)
    {
        Refreshed.Add(tokenId);
        return RefreshResult;
    }

    public bool UpdateTokenId(string tokenId)
    {
        Updated.Add(tokenId);
        // Returns true only when the id is the current claims token's, so "ent-jti" gives false
        // and "jti-1" gives true while the first token is current.
        return tokenId == ClaimsToken.Info.TokenId;
    }

    /// <summary>
    /// Finds the token by site name. It gives null when AuthorizationData is null or no token
    /// matches.
    /// </summary>
    public EntitlementToken GetEntitlementToken(string siteId) => AuthorizationData?.Tokens.Find(t => t.SiteInfo.Name == siteId);
}

/// <summary>
/// Reports the site as never suspended, so suspension does not hold back the control channel.
/// </summary>
internal sealed class NotSuspended : ISiteStatusProvider
{
    public bool Suspended => false;
}
