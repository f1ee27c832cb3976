using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic;
using Shared.Client.Logic.Factory;
using Shared.Client.Service;
using StreamJsonRpc;

namespace Shared.Tests;

/// <summary>
/// The client driven as a UI drives it: JSON-RPC over the UI listener, against the controller stand-in.
/// </summary>
[Collection(ControllerStandInCollection.Name)]
public class UiTests(ControllerStandInFixture standIn) : IDisposable
{
    private readonly string _dataFolder = Directory.CreateTempSubdirectory("ui-client-").FullName;

    private string ProfileUrl => standIn.Server.ProfileUrls().First().url;

    [Fact]
    public async Task ProfileSignInLogoutRemoveAndQuit()
    {
        await using var client = await Client.StartAsync(_dataFolder);
        await client.CallAsync("ready");
        var added = await client.CallAsync("setProvidedUrl", ProfileUrl);
        var profileId = added.GetProperty("value").GetProperty("profile").GetString();
        // The profile count is checked along with the credentials action so the state is the one
        // after the profile was added.
        await client.WaitForStateAsync(s => Action(s, "credentialsLogin") is not null && s.GetProperty("profiles").GetArrayLength() == 1);

        await client.CallAsync("loginCredentials", "alice", "wrong");
        // Waits for the credentials action to carry an error, then reads its message from that
        // same state.
        var refused = await client.WaitForStateAsync(s => Action(s, "credentialsLogin")?.TryGetProperty("errorMessage", out _) == true);
        Assert.Equal("Invalid username or password.", Action(refused, "credentialsLogin").Value.GetProperty("errorMessage").GetProperty("message").GetString());

        await client.CallAsync("loginCredentials", "alice", "secret-a");
        await client.WaitForStateAsync(s => Status(s) == "loggedIn");

        await client.CallAsync("logout");
        await client.WaitForStateAsync(s => Status(s) == "waitingForLogin" && Action(s, "credentialsLogin") is not null);

        await client.CallAsync("removeProfile", profileId);
        await client.WaitForStateAsync(s => s.GetProperty("profiles").GetArrayLength() == 0 && Status(s) == "idle");

        await client.CallAsync("quit");
        // Quit must end the business logic's run task; the ten-second limit fails the test instead
        // of hanging.
        await client.Logic.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task SettingsAndRememberedCredentialsOutliveARestart()
    {
        // The first client is disposed before the restart so both never run on the same folder at
        // once.
        await using (var client = await Client.StartAsync(_dataFolder))
        {
            await client.CallAsync("ready");
            await client.CallAsync("setProvidedUrl", ProfileUrl);
            await client.WaitForStateAsync(s => Action(s, "credentialsLogin") is not null);
            await client.CallAsync("setAutoStart", true);
            await client.CallAsync("setKeepCredentials", true);
            // The third argument asks for the credentials to be remembered, which the restarted
            // client needs to sign in on its own.
            await client.CallAsync("loginCredentials", "bob", "secret-b", true);
            await client.WaitForStateAsync(s => Status(s) == "loggedIn");
        }

        await using var restarted = await Client.StartAsync(_dataFolder);
        // AutoStart is read before "ready" to show it was loaded from disk at startup.
        Assert.True(restarted.Factory.AppSettings.AutoStart);
        await restarted.CallAsync("ready");
        // No login call is made after the restart; reaching loggedIn relies on the remembered
        // credentials.
        var state = await restarted.WaitForStateAsync(s => Status(s) == "loggedIn");
        Assert.True(state.GetProperty("settings").GetProperty("keepCredentials").GetBoolean());
    }

    [Fact]
    public async Task AnErrorAnswerToPingCountsAsAliveAndASilentUiIsDropped()
    {
        await using var client = await Client.StartAsync(_dataFolder);
        await client.CallAsync("ready");
        // The test connection registers no ping method, so it can answer a ping only with an
        // error, which the test expects to count as alive.
        Assert.True(await client.Listener.PingAsync(500));

        // A raw TCP connection that never reads or answers, standing for a UI that has stopped
        // responding.
        using var silent = new TcpClient();
        await silent.ConnectAsync("127.0.0.1", client.Listener.Port);
        var answered = true;
        // Polls up to 20 times, 100 ms apart, until a ping fails, which shows the silent
        // connection is being waited on.
        for (var i = 0; i < 20 && answered; i++)
        {
            await Task.Delay(100);
            answered = await client.Listener.PingAsync(500);
        }

        Assert.False(answered);
        // A later ping succeeds again, which the test takes to mean the silent connection was
        // dropped.
        Assert.True(await client.Listener.PingAsync(500));
    }

    [Fact]
    public async Task BadProfileUrlIsRefusedByValidateUrl()
    {
        // No "ready" call here; validateUrl and setProvidedUrl are expected to work without it.
        await using var client = await Client.StartAsync(_dataFolder);

        var bad = await client.CallAsync("validateUrl", "evsatix://127.0.0.1/not-a-profile");
        var good = await client.CallAsync("validateUrl", ProfileUrl);
        // A quote character in the URL must make setProvidedUrl fail and add no profile.
        var notAdded = await client.CallAsync("setProvidedUrl", "evsatix://127.0.0.1/a\"b");

        Assert.False(bad.GetProperty("success").GetBoolean());
        Assert.Equal("The profile in the URL cannot be read.", bad.GetProperty("error").GetProperty("message").GetString());
        Assert.Equal("local", good.GetProperty("value").GetProperty("identityProvider").GetString());
        Assert.False(notAdded.GetProperty("success").GetBoolean());
        Assert.Empty(client.Factory.SetupLogic.Profiles);
    }

    /// <summary>
    /// Runs after each test; its clients must already be disposed.
    /// </summary>
    public void Dispose()
    {
        Directory.Delete(_dataFolder, true);
    }

    private static string Status(JsonElement state) => state.GetProperty("connectionStatus").GetString();

    /// <summary>
    /// Returns null when no action of the type is present; the cast to JsonElement? keeps
    /// FirstOrDefault from returning an unusable default element.
    /// </summary>
    private static JsonElement? Action(JsonElement state, string type) =>
        state.GetProperty("actions").EnumerateArray().Cast<JsonElement?>().FirstOrDefault(a => a.Value.GetProperty("type").GetString() == type);

    /// <summary>
    /// A client (business logic and UI listener on a free port) and one UI connection to it; it keeps the sign-in
    /// links (samlLink, weblink) the client sends.
    /// </summary>
    internal sealed class Client : IAsyncDisposable
    {
        /// <summary>
        /// Guards _state and _links, and is the monitor the RPC handlers pulse and the waiters wait
        /// on.
        /// </summary>
        private readonly object _lock = new();
        /// <summary>
        /// Only the most recent pushed state is kept; waiters match against it.
        /// </summary>
        private JsonElement? _state;
        /// <summary>
        /// Links are queued so each one is taken by exactly one WaitForLinkAsync.
        /// </summary>
        private readonly Queue<string> _links = new();
        private BusinessLogic _businessLogic;
        private UiServiceListener _listener;
        private JsonRpc _rpc;
        private TcpClient _tcp;

        public LogicFactory Factory { get; private init; }

        /// <summary>
        /// The business logic's run task; it ends on quit or shutdown and is awaited on dispose.
        /// </summary>
        public Task Logic { get; private set; }

        public UiServiceListener Listener => _listener;

        /// <summary>
        /// Order matters: the logic must be ready before it is run, and the listener must be
        /// started before connecting to its Port, which port 0 left to the system.
        /// </summary>
        public static async Task<Client> StartAsync(string dataFolder)
        {
            var factory = new LogicFactory(dataFolder, ClientType.Desktop);
            var client = new Client { Factory = factory };
            client._businessLogic = factory.CreateBusinessLogic(true);
            await client._businessLogic.WaitForReady();
            // StartAsync runs on the thread pool so this method can go on to set up the UI
            // connection.
            client.Logic = Task.Run(client._businessLogic.StartAsync);
            client._listener = new UiServiceListener(0, factory.StatusProvider, new EmpowerIncomingContractLogic(factory.StatusProvider), false);
            client._listener.Start();

            client._tcp = new TcpClient();
            await client._tcp.ConnectAsync("127.0.0.1", client._listener.Port);
            var stream = client._tcp.GetStream();
            // Header-delimited framing with the System.Text.Json formatter; this connection acts
            // as the UI.
            client._rpc = new JsonRpc(new HeaderDelimitedMessageHandler(stream, stream, new SystemTextJsonFormatter()));
            // Each pushed state replaces the last and wakes every waiter to test it.
            client._rpc.AddLocalRpcMethod("currentState", (JsonElement state) =>
            {
                lock (client._lock)
                {
                    client._state = state;
                    Monitor.PulseAll(client._lock);
                }
            });
            // Both link kinds go into the same queue, so WaitForLinkAsync returns whichever came
            // first.
            foreach (var name in new[] { "samlLink", "weblink" })
            {
                client._rpc.AddLocalRpcMethod(name, (JsonElement link) =>
                {
                    lock (client._lock)
                    {
                        client._links.Enqueue(link.GetProperty("url").GetString());
                        Monitor.PulseAll(client._lock);
                    }
                });
            }

            // Local methods are added before listening starts, which StreamJsonRpc requires.
            client._rpc.StartListening();
            return client;
        }

        public async Task<JsonElement> CallAsync(string method, params object[] arguments)
        {
            // The JSON-RPC result is returned as raw JSON so tests can read success, value and
            // error fields themselves.
            return await _rpc.InvokeAsync<JsonElement>(method, arguments);
        }

        /// <summary>
        /// The next sign-in link the client sent (and not yet taken).
        /// </summary>
        public Task<string> WaitForLinkAsync() => Task.Run(() =>
        {
            lock (_lock)
            {
                while (_links.Count == 0)
                {
                    if (!Monitor.Wait(_lock, TimeSpan.FromSeconds(15)))
                    {
                        throw new TimeoutException("No sign-in link.");
                    }
                }

                // The link is removed, so a later call waits for a new one.
                return _links.Dequeue();
            }
        });

        /// <summary>
        /// The first currentState (the last one received, or a later one) that matches.
        /// </summary>
        public Task<JsonElement> WaitForStateAsync(Func<JsonElement, bool> matches) => Task.Run(() =>
        {
            // The deadline is fixed once, so repeated non-matching pushes cannot extend the total
            // wait beyond 15 seconds.
            var deadline = DateTime.UtcNow.AddSeconds(15);
            lock (_lock)
            {
                while (_state is not { } state || !matches(state))
                {
                    var left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                    {
                        // The last state is put in the message to show what the client was showing
                        // when the wait gave up.
                        throw new TimeoutException($"No matching currentState; last: {_state}");
                    }

                    // Waits only for the time left; a wake-up is followed by a fresh check of the
                    // state and the deadline.
                    Monitor.Wait(_lock, left);
                }

                return _state.Value;
            }
        });

        /// <summary>
        /// Closes the UI connection and listener first, then shuts the logic down and awaits its
        /// run task before disposing it, so disposal never overlaps a running StartAsync.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            _rpc.Dispose();
            _tcp.Dispose();
            _listener.Dispose();
            _businessLogic.Shutdown();
            await Logic;
            _businessLogic.Dispose();
        }
    }
}
