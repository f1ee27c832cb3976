/*
 * Tests log collection: SaveLogs zips the application log folder together with what an OnSaveLogs
 * handler writes into a session folder. It also tests the uploadLogs request arriving over the
 * control channel. Gateway is both the factory and the single channel, so messages raised through
 * Ask reach the client, and the client's replies land in a blocking queue the test reads with a
 * timeout. The first request arrives before an uploader is set and the second after, which shows
 * how the answer depends on SetUploader.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json.Nodes;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.ControlChannel.Factory;
using Shared.Utility;

namespace Shared.Tests;

public class LogPackageTests : IDisposable
{
    /// <summary>
    /// A fresh ten-second token on each read, so a reply that never comes fails the test instead of
    /// blocking it.
    /// </summary>
    private static System.Threading.CancellationToken Timeout => new System.Threading.CancellationTokenSource(10_000).Token;

    /// <summary>
    /// The temporary folder is removed in Dispose after each test.
    /// </summary>
    private readonly string _logs = Filesystem.CreateTempDirectory();
    private readonly LogPackageHandler _handler;

    public LogPackageTests()
    {
        Directory.CreateDirectory(Path.Combine(_logs, "application"));
        File.WriteAllText(Path.Combine(_logs, "application", "application.log"), "started");
        _handler = new LogPackageHandler(_logs);
        _handler.OnSaveLogs += folder =>
        {
            File.WriteAllText(Path.Combine(folder, "session.txt"), "state");
            // The returned store has a source that yields null. The test still expects an
            // app-shortcuts.json entry in the session folder.
            return new AppShortcutStore { Source = () => null };
        };
    }

    [Fact]
    public void SaveLogsZipsTheApplicationLogAndTheSessionInformation()
    {
        var path = _handler.SaveLogs();
        using (var zip = ZipFile.OpenRead(path))
        {
            // Entry names are sorted first, so the check does not depend on the order in the zip.
            Assert.Equal(["application/application.log", "session/app-shortcuts.json", "session/session.txt"],
                zip.Entries.Select(e => e.FullName).Order());
            using var reader = new StreamReader(zip.GetEntry("application/application.log")!.Open());
            Assert.Equal("started", reader.ReadToEnd());
        }

        File.Delete(path);
    }

    [Fact]
    public void GatewayAsksForTheLogsAndTheyReachTheSessionsController()
    {
        var session = new FakeTokenProvider();
        var gateway = new Gateway();
        // The log package handler is the last factory argument; no remedy consumer, site status,
        // or client apps are given.
        var client = new ControlChannelFactory(1, "siteA", "gw", "test", gateway, null, null, session, null, _handler)
            .CreateControlChannelClient(null);

        gateway.Ask("1");
        // With no uploader set yet, the client is expected to answer with error code -32007.
        var refused = JsonNode.Parse(gateway.Sent.Take(Timeout))!;
        Assert.Equal(-32007, (int)refused["error"]!["code"]!);

        string uploaded = null;
        // The callback opens the zip while it still exists and records the upload id, entry count
        // and path.
        _handler.SetUploader(session, (path, id) =>
        {
            using var zip = ZipFile.OpenRead(path);
            uploaded = $"{id}:{zip.Entries.Count}:{path}";
        });
        gateway.Ask("2");
        var answer = JsonNode.Parse(gateway.Sent.Take(Timeout))!;

        Assert.True((bool)answer["result"]!);
        // The id comes from the request's uploadId parameter, and the three entries match the ones
        // SaveLogs produces.
        Assert.StartsWith("upload-2:3:", uploaded);
        // By the time the answer is read, the zip has been deleted from disk.
        Assert.False(File.Exists(uploaded.Split(':', 3)[2]));
        client.Dispose();
    }

    public void Dispose() => Filesystem.RemoveFolder(_logs);

    /// <summary>
    /// The gateway's end of the control channel: sends an uploadLogs request, keeps what the client sends back.
    /// </summary>
    private sealed class Gateway : ITextMessageCommunicationFactory, ITextMessageCommunication
    {
        public readonly BlockingCollection<string> Sent = new();

        public bool IsOpen => true;

        public bool IsClosed => false;

        public event Action<string> OnMessageReceived;

        /// <summary>
        /// The triple-dollar raw string makes only triple braces interpolate, so the JSON's single
        /// braces stay literal.
        /// </summary>
        public void Ask(string id) => OnMessageReceived?.Invoke(
            $$$"""{"jsonrpc":"2.0","id":"{{{id}}}","method":"uploadLogs","params":{"uploadId":"upload-{{{id}}}"}}""");

        public bool Send(string message)
        {
            Sent.Add(message);
            return true;
        }

        /// <summary>
        /// Every communication is this same object, so Ask and Sent reach whatever channel the
        /// client opens.
        /// </summary>
        public ITextMessageCommunication CreateCommunication(string siteId, string gatewayName) => this;

        public void Dispose()
        {
        }
    }
}
