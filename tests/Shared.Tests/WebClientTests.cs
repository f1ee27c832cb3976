/*
 * Two tests exercise a web-type client built by LogicFactory over a temporary data folder. The
 * first connects a real TCP socket to a UiServiceListener and speaks header-delimited JSON-RPC, so
 * refusals and pushed notifications are seen from the page's side. The second captures the blob
 * one factory emits and replays it into a second factory through ready. The field initializer runs
 * once per test instance, so each test gets its own folder, and Dispose deletes it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Factory;
using Shared.Client.Service;
using StreamJsonRpc;

namespace Shared.Tests;

/// <summary>
/// A web-type UI connection: the calls a web page may not make are refused with -10, the browser's information is
/// taken, and the secure storage travels as a blob between the client and the UI.
/// </summary>
public class WebClientTests : IDisposable
{
    private readonly string _dataFolder = Directory.CreateTempSubdirectory("web-client-").FullName;

    [Fact]
    public async Task WebConnectionIsGatedTakesSystemInformationAndSendsTheStoredSettings()
    {
        var factory = new LogicFactory(_dataFolder, ClientType.Web);
        // The listener is given port 0, and the client connects to whatever listener.Port reports.
        using var listener = new UiServiceListener(0, factory.StatusProvider, new EmpowerIncomingContractLogic(factory.StatusProvider), true);
        listener.Start();
        using var tcp = new TcpClient();
        await tcp.ConnectAsync("127.0.0.1", listener.Port);
        using var rpc = new JsonRpc(new HeaderDelimitedMessageHandler(tcp.GetStream(), tcp.GetStream(), new SystemTextJsonFormatter()));
        var blob = new TaskCompletionSource<string>();
        // The handler is added before StartListening so a later storedSettings push is not missed,
        // and TrySetResult ignores any further pushes.
        rpc.AddLocalRpcMethod("storedSettings", (JsonElement value) => blob.TrySetResult(value.GetProperty("blob").GetString()));
        rpc.StartListening();

        var refused = await Assert.ThrowsAsync<RemoteInvocationException>(() => rpc.InvokeAsync<JsonElement>("setAutoStart", true));
        Assert.Equal((-10, "Not allowed"), (refused.ErrorCode, refused.Message));
        // AutoStart staying false shows the refused call changed nothing.
        Assert.False(factory.AppSettings.AutoStart);

        var taken = await rpc.InvokeAsync<JsonElement>("systemInformation", "de_DE", "Ubuntu 24.04", "device-7",
            new { name = "Firefox", deviceType = "desktop" }, "portal.test");
        Assert.True(taken.GetProperty("success").GetBoolean());
        var system = factory.SystemInformationProvider;
        // The family "linux" is derived from the name "Ubuntu 24.04", and "de_DE" comes back
        // lowercased as "de_de".
        Assert.Equal(("Ubuntu 24.04", "linux", "de_de"), (system.OsInformation.Name, system.OsInformation.Family, system.GetLocale()));
        Assert.Equal("portal.test", factory.AppSettings.BrowserHost);

        factory.SecureStorage.StoreCredentials("q", "d");
        // Storing credentials should trigger a storedSettings push carrying base64 of UTF-8 JSON,
        // and the timeout keeps a missing push from hanging the test.
        var sent = Encoding.UTF8.GetString(Convert.FromBase64String(await blob.Task.WaitAsync(TimeSpan.FromSeconds(10))));
        Assert.Equal("""{"credentials":{"q":"d"}}""", sent);
    }

    [Fact]
    public void ReadyWithTheLastBlobBringsBackTheProfilesAndSettingsOnAnEmptyDataFolder()
    {
        var source = new LogicFactory(Path.Combine(_dataFolder, "source"), ClientType.Web);
        string blob = null;
        // Each event overwrites blob, so only the state after the last setup step is replayed.
        source.StatusProvider.OnSendStoredSettings += sent => blob = sent;
        source.SetupLogic.AddProfileFromUrl(SessionTests.ProfileUrl("a.example", "A"));
        source.SettingsManager.Profile = source.SetupLogic.AddProfileFromUrl(SessionTests.ProfileUrl("b.example", "B")).ExtractedId;
        source.StatusProvider.SetAutoSaml(true);
        source.StatusProvider.SetNoIntroMessage(true);

        var target = new LogicFactory(Path.Combine(_dataFolder, "target"), ClientType.Web);
        new EmpowerRpcService(target.StatusProvider, new EmpowerIncomingContractLogic(target.StatusProvider), true, Guid.NewGuid()).ready(false, blob);
        Assert.Equal(["A", "B"], target.SetupLogic.Profiles.Select(p => p.Name));
        // B was chosen as the source's profile, so it must lead the target's priority order.
        Assert.Equal("B", target.SessionCollection.GetFirstPrioritizedProfile().Name);
        Assert.True(target.AppSettings.AutoSaml && target.AppSettings.NoIntroMessage);
    }

    public void Dispose() => Directory.Delete(_dataFolder, true);
}
