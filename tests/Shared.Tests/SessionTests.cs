/*
 * Covers profile URLs, session choice by grouping weight, failover inside a group, and remembered
 * credentials. ProfileUrl builds the controller's URL form, a base64url JSON payload after the
 * host, and FakeSession wraps such a profile in a DispatchProxy that implements ISessionLogic with
 * only the members the selection and failover code read. Group places a signed-in preferred
 * session and a zero-weight fallback in a LogicFactory's session collection. Failing the preferred
 * one raises the failover handler the collection registered, and each ProcessAsync pass then moves
 * the current session or offers the way back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.DeviceClaims;
using Shared.Client.App.Connection.LiveApps.Empower;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Factory;
using Shared.Cryptography;

namespace Shared.Tests;

public class SessionTests
{
    /// <summary>
    /// A profile URL as the controller prints it.
    /// </summary>
    public static string ProfileUrl(string host, string name, string provider = "local", object grouping = null,
        string caFingerprint = null)
    {
        // The fingerprint defaults to 64 'a' characters, and the next fingerprint is always null.
        var json = JsonSerializer.Serialize(new
        {
            name,
            caFingerprint = caFingerprint ?? new string('a', 64),
            nextCaFingerprint = (string)null,
            identityProvider = provider,
            grouping
        });
        // Base64url: padding dropped, '+' becomes '-' and '/' becomes '_'.
        return $"evsatix://{host}/{Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_')}";
    }

    [Fact]
    public void ProfileUrlGivesProfile()
    {
        var profile = Profile.Parse(ProfileUrl("Controller.Example:8443", "Office", "ldap", new { name = "eu", weight = 2 }));

        // The extracted id lowercases the host but keeps the profile name's case.
        Assert.Equal(("controller.example:8443/Office", "Office", "ldap"), (profile.ExtractedId, profile.Name, profile.IdentityProviderName));
        Assert.Equal(("eu", 2), (profile.Grouping.Name, profile.Grouping.Weight));
        Assert.Equal(new string('a', 64), profile.CaFingerprint);
    }

    [Theory]
    [InlineData("https://controller.example/abc")]
    [InlineData("evsatix://controller.example/not-base64-json")]
    [InlineData("evsatix://controller.example/a/b")]
    [InlineData("evsatix://user@controller.example/abc")]
    public void BadProfileUrlIsRefused(string url)
    {
        Assert.False(Profile.TryParse(url, out _, out var error));
        Assert.NotNull(error);
    }

    [Fact]
    public void WeightDecidesTheDrawAndFallbackIsNeverDrawnWithWeightedProfiles()
    {
        var heavy = FakeSession.Create("heavy", 3);
        var light = FakeSession.Create("light", 1);
        var fallback = FakeSession.Create("fallback", 0);
        var sessions = new List<ISessionLogic> { heavy, light, fallback };
        // A fixed seed makes the 4000 draws repeatable.
        var random = new Random(7);

        var draws = Enumerable.Range(0, 4000).Select(_ => sessions.SelectSessionLogicOnWeight(random)).ToList();

        Assert.DoesNotContain(fallback, draws);
        // Weights 3 and 1 give heavy an expected share of 3/4 = 0.75, checked with a margin of
        // 0.05 either way.
        Assert.InRange(draws.Count(s => s == heavy) / (double)draws.Count, 0.7, 0.8);
        // A zero-weight session is drawn only when nothing with weight is there to choose.
        Assert.Same(fallback, new List<ISessionLogic> { fallback }.SelectSessionLogicOnWeight(random));
    }

    [Fact]
    public async Task SignedInProfileOfTheGroupStaysAndAbortStopsTheChoice()
    {
        var weighted = FakeSession.Create("weighted", 5);
        var signedIn = FakeSession.Create("signed-in", 1, status: ConnectionStatus.LoggedIn);

        // A session already logged in wins over one with a higher weight.
        Assert.Same(signedIn, await new List<ISessionLogic> { weighted, signedIn }.SelectSessionLogicAsync(DateTimeOffset.UtcNow, CancellationToken.None));
        // An already cancelled token makes the choice between two idle sessions throw instead of
        // returning.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new List<ISessionLogic> { weighted, FakeSession.Create("other", 1) }
            .SelectSessionLogicAsync(DateTimeOffset.UtcNow, new CancellationToken(true)));
    }

    [Fact]
    public async Task FailoverOfTheCurrentGroupProfileMovesOnInTheGroup()
    {
        var (factory, preferred, fallback) = Group();
        // Failing the preferred session runs the failover handler, and the next pass switches to
        // the fallback.
        preferred.SetUp(false);
        await factory.SessionCollectionLogic.ProcessAsync(Time.Now);

        Assert.Same(fallback, factory.SessionCollection.CurrentSessionLogic);
        Assert.True(factory.StatusProvider.IsSessionFallback());
        // The status reports when the first group session became unavailable.
        Assert.Equal(preferred.UnavailableAt, factory.StatusProvider.GetFirstUnavailableAtInGroup());
    }

    [Fact]
    public async Task BackFromTheFallbackIsOfferedOnceAndEachAnswerDoesWhatItSays()
    {
        var (factory, preferred, fallback) = Group();
        var status = factory.StatusProvider;
        var ui = new EmpowerRpcService(status, new EmpowerIncomingContractLogic(status), false, Guid.NewGuid());
        var time = Time.Now;
        // Each round fails the preferred session, brings it back, and runs two 60-second passes.
        // After them exactly one reconnectFallbackProfile action is expected to be pending, and
        // its id is returned for the answer.
        async Task<string> OfferAfterFailover()
        {
            preferred.SetUp(false);
            await factory.SessionCollectionLogic.ProcessAsync(time += 1);
            preferred.SetUp(true);
            await factory.SessionCollectionLogic.ProcessAsync(time += 60);
            await factory.SessionCollectionLogic.ProcessAsync(time += 60);
            return Assert.Single(status.GetPendingConsumerActions(), a => a.Type == "reconnectFallbackProfile").Id;
        }

        // Accepting the offer brings the preferred session back as current on the next pass.
        Assert.True(((ContractResult)ui.respondReconnectFallbackProfile(await OfferAfterFailover())).Success);
        await factory.SessionCollectionLogic.ProcessAsync(time += 1);
        Assert.Same(preferred.Session, factory.SessionCollection.CurrentSessionLogic);

        // Declining keeps the fallback even 600 seconds later and leaves no action pending.
        Assert.True(((ContractResult)ui.respondCancelReconnectFallbackProfile(await OfferAfterFailover())).Success);
        await factory.SessionCollectionLogic.ProcessAsync(time += 600);
        Assert.Same(fallback, factory.SessionCollection.CurrentSessionLogic);
        Assert.Empty(status.GetPendingConsumerActions());
    }

    /// <summary>
    /// A client whose current profile is the signed-in preferred one of a group with a fallback.
    /// </summary>
    private static (LogicFactory, FakeSession, ISessionLogic) Group()
    {
        var factory = new LogicFactory(Directory.CreateTempSubdirectory("group-").FullName, ClientType.Desktop);
        var preferred = FakeSession.Create("preferred", 10, status: ConnectionStatus.LoggedIn);
        var fallback = FakeSession.Create("fallback", 0);
        factory.SessionCollection.SessionLogics.AddRange([preferred, fallback]);
        factory.SessionCollection.CurrentSessionLogic = preferred;
        // The proxy's runtime type is FakeSession, so the cast through object exposes its fields.
        return (factory, (FakeSession)(object)preferred, fallback);
    }

    [Fact]
    public void RememberedPasswordIsEncryptedWithTheCryptoKey()
    {
        var folder = Directory.CreateTempSubdirectory("credentials-").FullName;
        var storage = new SecureStorage(folder);
        // The key provider reads this local on every call, so reassigning it later changes the key
        // the credentials use.
        var key = "key-1";
        var credentials = new RememberedCredentials(storage, () => key);

        credentials.Store("profile", "alice", new SecureBytes("secret-a"));

        // The stored form must not contain the plain password.
        Assert.DoesNotContain("secret-a", storage.FetchCredentials("profile"));
        Assert.True(credentials.TryFetch("profile", out var username, out var password));
        Assert.Equal(("alice", "secret-a"), (username, password.ToUnsecureString()));
        key = "key-2";
        // A different key makes the stored entry unreadable, so TryFetch fails.
        Assert.False(credentials.TryFetch("profile", out _, out _));
        key = null;
        // With no key, the test expects Exists to report false for the entry.
        Assert.False(credentials.Exists("profile"));
        credentials.Store("profile", "alice", new SecureBytes("secret-a"));
        // Storing again while the key is null leaves an entry that Exists reports.
        Assert.True(credentials.Exists("profile"));
        credentials.Remove("profile");
        Assert.False(credentials.Exists("profile"));
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// An ISessionLogic with a grouped profile, a status, a reachability and an action center; other members do nothing.
    /// </summary>
    public class FakeSession : DispatchProxy
    {
        public Profile Profile;
        public ConnectionStatus Status;
        /// <summary>
        /// Read by IsAvailableAsync; SetUp changes it.
        /// </summary>
        public bool Available = true;
        /// <summary>
        /// MaxValue stands for available; SetUp puts the current time here on failure.
        /// </summary>
        public DateTimeOffset UnavailableAt = DateTimeOffset.MaxValue;
        public ActionCenter Actions = new();
        private readonly SessionDetailsHandler _details = new();
        /// <summary>
        /// The handler the session collection registered for OnCollectiveFailoverTriggered;
        /// SetUp(false) calls it.
        /// </summary>
        private Action _failover;

        public ISessionLogic Session => (ISessionLogic)(object)this;

        /// <summary>
        /// Its controller answers again, or it fails over (as SessionLogic marks it unavailable and raises the failover).
        /// </summary>
        public void SetUp(bool up)
        {
            Available = up;
            // The failure time is set before the handler runs, so the failover code reads it.
            UnavailableAt = up ? DateTimeOffset.MaxValue : DateTimeOffset.UtcNow;
            if (!up)
            {
                _failover?.Invoke();
            }
        }

        public static ISessionLogic Create(string name, int weight, ConnectionStatus status = ConnectionStatus.Idle)
        {
            // DispatchProxy.Create returns an object of a generated type derived from FakeSession
            // that implements ISessionLogic and routes every call to Invoke.
            var session = DispatchProxy.Create<ISessionLogic, FakeSession>();
            var fake = (FakeSession)(object)session;
            fake.Profile = Profile.Parse(ProfileUrl($"{name}.example", name, grouping: new { name = "group", weight }));
            fake.Status = status;
            return session;
        }

        /// <summary>
        /// Properties and the event arrive by their accessor names (get_X, add_X). Keeping only the
        /// last added handler is enough for one subscriber. Other calls return a completed Task,
        /// false for bool, and null otherwise.
        /// </summary>
        protected override object Invoke(MethodInfo targetMethod, object[] args) => targetMethod.Name switch
        {
            "get_Profile" => Profile,
            "get_ConnectionStatus" => Status,
            "get_UnavailableAt" => UnavailableAt,
            "get_ActionCenter" => Actions,
            "get_SessionDetailsHandler" => _details,
            "add_OnCollectiveFailoverTriggered" => _failover = (Action)args[0],
            nameof(ISessionLogic.IsAvailableAsync) => Task.FromResult(Available),
            _ => targetMethod.ReturnType == typeof(Task) ? Task.CompletedTask : targetMethod.ReturnType == typeof(bool) ? false : null
        };
    }
}
