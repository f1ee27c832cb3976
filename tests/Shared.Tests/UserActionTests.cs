/*
 * Drives UserActionLifeCycleLogic and an ActionCenter through EmpowerRpcService calls, the way the
 * UI answers them. A shared controller fixture supplies sign-in, OTP secrets, profile URLs and
 * entitlements. Most tests build the logic over this class's _actions and then call Ui(), which
 * makes a fresh LogicFactory whose current session uses that same _actions, so RPC answers reach
 * the actions the logic queued. Requests that are handled asynchronously are waited for by polling
 * with UntilAsync. The last test instead runs a whole business-logic loop from the factory and
 * must shut it down before disposing it. Each test instance owns a temp folder and a client stack,
 * and Dispose releases both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Servers;
using Shared.Client.DeviceClaims;
using Shared.Client.App.Connection.LiveApps.Empower;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Types;
using Shared.Client.Tokens;
using static Shared.Tests.ControllerStandInFixture;

namespace Shared.Tests;

/// <summary>
/// User actions answered as the UI answers them (EmpowerRpcService), against the controller stand-in.
/// </summary>
[Collection(ControllerStandInCollection.Name)]
public class UserActionTests(ControllerStandInFixture standIn) : IDisposable
{
    /// <summary>
    /// Client stack used for sign-in and token state; Dispose releases it.
    /// </summary>
    private readonly ClientStack _stack = new();
    /// <summary>
    /// Shared by the logic under test and by the fake session that Ui() makes current, so both see
    /// the same pending actions.
    /// </summary>
    private readonly ActionCenter _actions = new();
    /// <summary>
    /// One temp folder per test instance, passed to every LogicFactory and deleted recursively in
    /// Dispose.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("ui-actions-").FullName;
    /// <summary>
    /// Set by Ui() or by the full-flow test; each assignment replaces the previous factory.
    /// </summary>
    private LogicFactory _factory;

    [Fact]
    public async Task MessageOfTheDayAndPasswordWarningAreReplacedAndDismissed()
    {
        // Built without API, tokens or provider, which is enough for the message of the day and
        // the password warning.
        var logic = new UserActionLifeCycleLogic(_actions);
        var ui = Ui();
        await logic.ConsumeAsync(MotdConsumable.GetFullScreen("controller", "first"));
        await logic.ConsumeAsync(MotdConsumable.GetFullScreen("controller", "second"));
        await logic.ConsumeAsync(new PasswordWarningConsumable("Expires soon", DateTime.UtcNow.AddDays(3)));
        // The second full-screen message replaced the first, so "second" is the only message of
        // the day left, queued ahead of the password warning.
        Assert.Equal(["second", "Expires soon"], Pending().Select(a => a.Message));

        // These user actions are answered by fixed ids, not generated ones.
        Assert.True(R(ui.deactivateUserAction("message-of-the-day")).Success);
        Assert.True(R(ui.deactivateUserAction("password-expiration")).Success);
        // Deactivating removes the password warning but leaves the message of the day pending
        // until it is answered.
        Assert.Equal(["messageOfTheDay"], Pending().Select(a => a.Type));

        Assert.True(R(ui.respondMotd("message-of-the-day")).Success);
        Assert.Empty(Pending());
        // After the action is gone, a second answer to the same id fails.
        Assert.False(R(ui.respondMotd("message-of-the-day")).Success);
    }

    [Fact]
    public async Task RemediesOfAGatewayAreAskedOnceAndEarnTheirClaims()
    {
        var provider = await SignInAsync();
        // Given API, tokens and provider so that remedy answers are checked against the controller
        // and can add claims to the token.
        var logic = new UserActionLifeCycleLogic(_actions, null, _stack.Api, _stack.Tokens, () => provider);
        var ui = Ui();
        var remedies = JsonNode.Parse("""
            [{"type":"OtpAuthentication","message":"Code?","claimSuffix":"otp"}, {"type":"Reason","claimSuffix":"why"},
             {"type":"PasswordAuthentication","claimSuffix":"pw"}, {"type":"DisplayMessage","message":"Note"}]
            """);

        // Remedies are handled asynchronously, hence the polling; the four remedies of one request
        // become four pending actions.
        logic.ConsumeRemedy("Site B", "gateway", remedies);
        await UntilAsync(() => Pending().Count == 4);
        // Asked again while pending: not shown twice (Site C's marker, asked after it, shows it was handled).
        logic.ConsumeRemedy("Site B", "gateway", remedies);
        logic.ConsumeRemedy("Site C", "gateway", JsonNode.Parse("""{"type":"DisplayMessage","claimSuffix":"m"}"""));
        await UntilAsync(() => Pending().Count >= 5);
        // Exactly five, not nine: the repeated Site B request added nothing.
        Assert.Equal(5, Pending().Count);
        // The last action is Site C's display message; answering it leaves only Site B's four.
        Assert.True(R(ui.respondMessage(Pending().Last().Id)).Success);
        var actions = Pending();
        // All of Site B's actions except the password prompt share one group id.
        Assert.Single(actions.Where(a => a.Type != "enterPasswordCredentials").Select(a => a.GroupId).Distinct());
        string Id(string type) => actions.Single(a => a.Type == type).Id;

        // A wrong code returns an error and records ErrorMessage on the action, which stays
        // pending for another try.
        Assert.Equal("The one-time password is not valid.", R(ui.respondMfaCode(Id("mfa"), "000000")).Error.Message);
        Assert.NotNull(_actions.GetUserActionFromId(Id("mfa")).ErrorMessage);
        // A TOTP computed now from the signed-in user's secret is accepted.
        Assert.True(R(ui.respondMfaCode(Id("mfa"), Totp.Compute(AliceOtpSecret, DateTimeOffset.UtcNow))).Success);
        // A reason of only whitespace is refused.
        Assert.False(R(ui.respondReason(Id("reason"), " ")).Success);
        Assert.True(R(ui.respondReason(Id("reason"), "ticket 7")).Success);
        Assert.Equal("The password is not valid.", R(ui.respondEnterPassword(Id("enterPasswordCredentials"), "wrong")).Error.Message);
        Assert.True(R(ui.respondEnterPassword(Id("enterPasswordCredentials"), "secret-a")).Success);
        Assert.True(R(ui.respondMessage(Id("displayMessage"))).Success);

        // The claims token now lists the claim suffixes of the OTP and password remedies; the
        // reason and the display message add no claim.
        var claims = TokenParser.ReadPayload<JsonElement>(_stack.Tokens.ClaimsToken.Token);
        Assert.Equal(["otp", "pw"], claims.GetProperty("remedies").EnumerateArray().Select(e => e.GetString()));
        // Reason answers are stored per site and gateway under "reasons", keyed by claim suffix.
        Assert.Equal("ticket 7", logic.GetRemedyAnswers("Site B", "gateway")["reasons"]!["why"]!.ToString());

        // Asked again right after the answers: not shown (Site C's reason is the marker).
        logic.ConsumeRemedy("Site B", "gateway", remedies);
        logic.ConsumeRemedy("Site C", "gateway", JsonNode.Parse("""{"type":"Reason","claimSuffix":"c"}"""));
        await UntilAsync(() => Pending().Count >= 1);
        // The single pending action is Site C's reason.
        Assert.Single(Pending());

        // A logout takes every action and the reasons given.
        logic.RemoveRequests(typeof(IUserAction));
        Assert.Empty(Pending());
        // Removing the requests also drops the stored reason answers, so the lookup gives null.
        Assert.Null(logic.GetRemedyAnswers("Site B", "gateway"));
    }

    [Fact]
    public async Task RenewalAsksForTheOtpOrThePasswordAgain()
    {
        var provider = await SignInAsync();
        var logic = new UserActionLifeCycleLogic(_actions, null, _stack.Api, _stack.Tokens, () => provider);
        var ui = Ui();
        PostAuthenticationResponse renewed = null;
        // The callback captures the response that the accepted OTP produces.
        await logic.ConsumeAsync(new RenewalMfaConsumable("Code please", response => renewed = response, null, null, null));
        var mfa = Assert.IsType<MfaAction>(Assert.Single(Pending()));
        // The prompt shows the consumable's message and the signed-in user's OTP secret.
        Assert.Equal(("Code please", AliceOtpSecret), (mfa.Message, mfa.Secret));
        Assert.True(R(ui.respondMfaCode(mfa.Id, Totp.Compute(AliceOtpSecret, DateTimeOffset.UtcNow))).Success);
        // The response carries a new claims token for the same user.
        Assert.Equal("alice", renewed.AuthenticationData.ClaimsToken.Info.Username);

        var tokenRenewed = false;
        await logic.ConsumeAsync(new TokenRenewalConsumable(() => tokenRenewed = true));
        var prompt = Assert.IsType<UserPromptAction>(Assert.Single(Pending()));
        Assert.Equal("renewCredentials", prompt.Type);
        // This prompt is for credentials, so an external renewal answer is refused.
        Assert.False(R(ui.respondRenewExternal(prompt.Id)).Success);
        Assert.True(R(ui.respondRenewCredentials(prompt.Id, "new-password")).Success);
        Assert.True(tokenRenewed);
        // The new password is stored on the credentials provider; ToUnsecureString reads it back.
        Assert.Equal("new-password", ((CredentialsProvider)provider).Password.ToUnsecureString());
        Assert.Empty(Pending());
    }

    [Fact]
    public async Task ProfileConfigurationAndClientUpdateAreAnsweredById()
    {
        var logic = new UserActionLifeCycleLogic(_actions);
        var ui = Ui();
        string link = null;
        // Weblinks sent by the status provider are captured to check the client-update answer.
        _factory.StatusProvider.OnSendWeblink += url => link = url;
        var profileUrl = standIn.Server.ProfileUrls().First().url;
        var settings = new ProfileSettingsContract { ProfileUrls = [profileUrl] };
        // True for settings not yet applied; the same call at the end of the test returns false
        // once they are applied.
        Assert.True(_factory.SetupLogic.HandleProfileConfiguration(settings, new ConfiguringCollectiveIdentifier("controller"), false));
        // The logic receives the apply-from-disk callback and queues the
        // "profile-configuration-update" action.
        await logic.HandleProfileConfigurationChangedAsync(_factory.SetupLogic.ApplyProfileConfigurationsFromDiskAsync);
        Assert.True(R(ui.activateUserAction("profile-configuration-update")).Success);
        Assert.True(Pending().Single().Active);
        // Answering runs the callback, which leaves exactly one profile with the fixture's URL.
        Assert.True(R(ui.respondProfileConfigurationUpdate("profile-configuration-update")).Success);
        Assert.Equal(profileUrl, Assert.Single(_factory.SetupLogic.Profiles).Url);
        Assert.False(_factory.SetupLogic.HandleProfileConfiguration(settings, new ConfiguringCollectiveIdentifier("controller"), false));

        // Queued directly on the action center; answering it sends its UpdateLink as a weblink.
        _actions.RequestNewInput(new NewClientUpdateAction { UpdateLink = "https://example.test/client" });
        Assert.True(R(ui.respondClientUpdate("new-client-update")).Success);
        Assert.Equal("https://example.test/client", link);
    }

    [Fact]
    public async Task OnBoardingOtpSignInMessageOfTheDayAndAppsThroughTheUi()
    {
        // Uses its own factory and the full business logic instead of Ui()'s fake session.
        _factory = new LogicFactory(_folder, ClientType.Desktop);
        var businessLogic = _factory.CreateBusinessLogic(true);
        await businessLogic.WaitForReady();
        // The loop runs on a pool thread and is awaited only after Shutdown.
        var loop = Task.Run(businessLogic.StartAsync);
        var status = _factory.StatusProvider;
        var ui = new EmpowerRpcService(status, new EmpowerIncomingContractLogic(status), false, Guid.NewGuid());
        // Looks up a pending action by type on each call, giving null when none is pending.
        IAction Action(string type) => status.GetPendingConsumerActions().FirstOrDefault(a => a.Type == type);
        ui.ready();
        // Setting the profile URL starts onboarding, which ends in a credentials login action.
        Assert.True(R(ui.setProvidedUrl(standIn.Server.ProfileUrls().First().url)).Success);
        await UntilAsync(() => Action("credentialsLogin") != null);

        ui.loginCredentials("carol", "secret-c");
        await UntilAsync(() => Action("onBoardingOtp") != null);
        // Going back from the OTP step returns to credentials login, so the login is repeated.
        ui.triggerUserActionBack("onBoardingOtp");
        await UntilAsync(() => Action("credentialsLogin") != null);
        ui.loginCredentials("carol", "secret-c");
        await UntilAsync(() => Action("onBoardingOtp") != null);
        var otp = (OnBoardingOtpAction)Action("onBoardingOtp");
        Assert.Equal(CarolOtpSecret, otp.Secret);
        // A wrong code keeps the OTP action and sets its ErrorMessage, which the next wait
        // observes.
        ui.loginMfaCode("000000");
        await UntilAsync(() => otp.ErrorMessage != null);
        Assert.Equal("The one-time password is not valid.", otp.ErrorMessage.Message);
        ui.loginMfaCode(Totp.Compute(CarolOtpSecret, DateTimeOffset.UtcNow));
        // A valid code completes the login, after which a message of the day is expected.
        await UntilAsync(() => status.ConnectionStatus.IsLoggedIn() && Action("messageOfTheDay") != null);

        // getEntitlements returns its list as the result's Value; one site with two apps is
        // expected.
        var site = Assert.Single((List<EntitledSite>)R(ui.getEntitlements()).Value);
        Assert.Equal(["Wiki", "Shell"], site.Apps.Select(app => app.Name));
        string link = null;
        status.OnSendWeblink += url => link = url;
        // The first app opens its URL as a weblink.
        Assert.True(R(ui.appTriggered(site.Apps[0].Id)).Success);
        Assert.Equal("https://wiki.site-a.test/", link);
        // The second app is refused and raises an "unsupportedShortcut" action, which appCancelled
        // clears.
        Assert.False(R(ui.appTriggered(site.Apps[1].Id)).Success);
        Assert.NotNull(Action("unsupportedShortcut"));
        Assert.True(R(ui.appCancelled()).Success);
        Assert.True(R(ui.respondMotd("message-of-the-day")).Success);
        Assert.Null(Action("unsupportedShortcut") ?? Action("messageOfTheDay"));

        // Shutdown ends the loop; the loop is awaited before Dispose.
        businessLogic.Shutdown();
        await loop;
        businessLogic.Dispose();
    }

    public void Dispose()
    {
        _stack.Dispose();
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Every RPC method returns object, so results are cast to ContractResult to read Success,
    /// Error and Value.
    /// </summary>
    private static ContractResult R(object result) => (ContractResult)result;

    /// <summary>
    /// Cast throws if any pending action is not a UserAction.
    /// </summary>
    private List<UserAction> Pending() => _actions.GetPendingConsumerActions().Cast<UserAction>().ToList();

    private async Task<IdentityProvider> SignInAsync()
    {
        // Initializes the stack with the fixture's URL and CA fingerprint, then signs in with a
        // password; the returned provider is reused by the logic.
        var provider = _stack.Initialize(standIn.Url, standIn.Server.Ca.Fingerprint);
        await _stack.LoginAsync(provider, standIn.Url, "alice", "secret-a");
        return provider;
    }

    /// <summary>
    /// The UI over a client whose current session is this test's action center.
    /// </summary>
    private EmpowerRpcService Ui()
    {
        _factory = new LogicFactory(_folder, ClientType.Desktop);
        var session = SessionTests.FakeSession.Create("ui", 1);
        ((SessionTests.FakeSession)(object)session).Actions = _actions;
        // Makes the fake session current so that answers through EmpowerRpcService land in
        // _actions.
        _factory.SessionCollection.CurrentSessionLogic = session;
        return new EmpowerRpcService(_factory.StatusProvider, new EmpowerIncomingContractLogic(_factory.StatusProvider), false, Guid.NewGuid());
    }

    private static async Task UntilAsync(Func<bool> condition)
    {
        // At most 150 checks, 100 ms apart, which is about 15 seconds.
        for (var i = 0; i < 150 && !condition(); i++)
        {
            await Task.Delay(100);
        }

        // Checks the condition once more so that a timeout fails the test.
        Assert.True(condition());
    }
}
