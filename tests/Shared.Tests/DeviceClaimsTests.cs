/*
 * Tests several device-claims components: TimingMonitor's sleep detection with an injected clock,
 * and DeviceScriptHandler's saving, checking and running of shell scripts. They also cover how
 * DeviceClaimsTokenConsumer collects system information and on-demand script results, and the web
 * and desktop system-information providers. Each test instance gets its own temp directory, and
 * its scripts subfolder is the handler's scripts path. Dispose cleans up the handler before
 * removing the directory. Scripts run through /bin/sh via ShHandler, so the script tests need a
 * POSIX shell.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Provider;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Utility;
using Shared.Utility.Version;

namespace Shared.Tests;

public class DeviceClaimsTests : IDisposable
{
    /// <summary>
    /// The script prints its first argument followed by " ok", so running it with "arg" prints "arg
    /// ok".
    /// </summary>
    private static readonly byte[] Script = Encoding.UTF8.GetBytes("echo \"$1 ok\"\n");

    private readonly string _dir = Filesystem.CreateTempDirectory();
    private readonly DeviceScriptHandler _handler;

    public DeviceClaimsTests()
    {
        // The handler's only extension handler is for ".sh".
        _handler = new DeviceScriptHandler(new FakeSettings { ScriptsPath = Path.Combine(_dir, "scripts") }, [new ShHandler()]);
    }

    public void Dispose()
    {
        _handler.CleanUp();
        Filesystem.RemoveFolder(_dir);
    }

    [Theory]
    [InlineData(10_000, true)]
    [InlineData(0, false)]
    public void TimingMonitorDetectsClockJump(int jumpMillis, bool expected)
    {
        // JumpingClock moves forward by jumpMillis on every read. With 10000 each read looks like
        // a 10 s jump and is expected to count as sleep; with 0 the clock never moves and no sleep
        // is expected.
        using var monitor = new TimingMonitor(20, 50, new JumpingClock(jumpMillis));
        // SleepDetected before Start throws ThreadStateException, and a second Start throws
        // InvalidOperationException.
        Assert.Throws<ThreadStateException>(() => monitor.SleepDetected());

        monitor.Start();
        Assert.Throws<InvalidOperationException>(monitor.Start);
        var watch = Stopwatch.StartNew();
        // Polls every 10 ms for up to 300 ms of real time, then reads the result once more for the
        // assertion.
        while (!monitor.SleepDetected() && watch.ElapsedMilliseconds < 300)
        {
            Thread.Sleep(10);
        }

        Assert.Equal(expected, monitor.SleepDetected());
    }

    [Fact]
    public async Task DeviceScriptsAreSavedCheckedAndRun()
    {
        // The entry "../evil.sh" would land in the test directory if written as given; the test
        // expects only s.sh to be saved and nothing outside the scripts folder.
        await _handler.SaveScriptsAsync(Task.FromResult<List<DeviceScriptFileContract>?>(
        [
            new() { Name = "s", Filename = "s.sh", File = Script },
            new() { Name = "evil", Filename = "../evil.sh", File = Script }
        ]));
        var path = Path.Combine(_dir, "scripts", "s.sh");
        Assert.Equal(Script, File.ReadAllBytes(path));
        Assert.False(File.Exists(Path.Combine(_dir, "evil.sh")));

        // "s" matches the saved file's hash, so it is expected under existing with its path.
        // "changed" names the same file with another checksum and "new" has no file, so both are
        // expected to need a download. "outside", an absolute path, is expected in neither result.
        var toDownload = _handler.CheckScripts(
        [
            new() { Name = "s", Filename = "s.sh", ChecksumSha256 = Convert.ToHexString(SHA256.HashData(Script)) },
            new() { Name = "changed", Filename = "s.sh", ChecksumSha256 = new string('0', 64) },
            new() { Name = "new", Filename = "new.sh", ChecksumSha256 = new string('0', 64) },
            new() { Name = "outside", Filename = "/etc/passwd", ChecksumSha256 = "" }
        ], out var existing);

        Assert.Equal(new Dictionary<string, string> { ["s"] = path }, existing);
        // Order() sorts the keys, so the check does not depend on dictionary order.
        Assert.Equal(["changed", "new"], toDownload.Keys.Order());

        // echo ends its output with a newline, so the expected "arg ok" means the handler returns
        // the output without it.
        Assert.Equal("arg ok", await _handler.RunDeviceScriptAsync(Task.FromResult(path), "arg", 5000, default));
    }

    [Fact]
    public async Task RunDeviceScriptReturnsNullWhenScriptMissingOrDownloadFailed()
    {
        var missing = Path.Combine(_dir, "none.sh");
        // Both a path with no file and a faulted path task are expected to give null rather than
        // throw.
        Assert.Null(await _handler.RunDeviceScriptAsync(Task.FromResult(missing), "", 1000, default));
        Assert.Null(await _handler.RunDeviceScriptAsync(Task.FromException<string>(new IOException("down")), "", 1000, default));
    }

    [Fact]
    public async Task SaveScriptsFaultsWhenDownloadFails()
    {
        // A faulted download makes SaveScriptsAsync fault with AggregateException, not with the
        // IOException itself.
        await Assert.ThrowsAsync<AggregateException>(() =>
            _handler.SaveScriptsAsync(Task.FromException<List<DeviceScriptFileContract>?>(new IOException("down"))));
    }

    [Fact]
    public void DeviceClaimsCarryTheSystemInformationAndTheOnDemandScriptResults()
    {
        var checksum = Convert.ToHexString(SHA256.HashData(Script));
        var downloads = 0;
        // DownloadScripts counts its calls and returns, for each requested name, Script saved
        // under that name plus ".sh".
        var consumer = new DeviceClaimsTokenConsumer(new NullSystemInformationProvider(), new DeviceInfo { DeviceId = "d1" }, _handler)
        {
            DownloadScripts = names =>
            {
                downloads++;
                return names.Select(n => new DeviceScriptFileContract { Name = n, Filename = n + ".sh", File = Script }).ToList();
            }
        };
        var sent = new List<DeviceClaimsToken>();
        consumer.DeviceClaimsUpdated += sent.Add;
        // Three checks: "posture" runs script "check" with argument "disk", "unknown" uses a
        // command other than runScript, and "missing" names a script that is not in the script
        // list. Only "check" is listed, with Script's real checksum.
        var authentication = new AuthenticationData(new ClaimsToken("c", new ClaimsTokenInfo()),
        [
            new() { Name = "posture", Command = "runScript", Script = "check", Args = "disk" },
            new() { Name = "unknown", Command = "readRegistry", Script = "check" },
            new() { Name = "missing", Command = "runScript", Script = "none" }
        ], [new() { Name = "check", Filename = "check.sh", ChecksumSha256 = checksum }], null, null, null, false, false, null, null, false);

        // The first Collect reports an update; collecting again with only a new claims token, and
        // then with no argument, is expected to report none.
        Assert.True(consumer.Collect(authentication));
        Assert.False(consumer.Collect(authentication.WithClaimsToken(new ClaimsToken("c2", new ClaimsTokenInfo()))));
        Assert.False(consumer.Collect());

        // Exactly one token must have been raised; its payload is read back as JSON.
        var claims = JsonNode.Parse(TokenParser.ReadPayload<JsonElement>(TokenParser.CreateDeviceClaimsToken(Assert.Single(sent))).GetRawText())!;
        Assert.Equal(PlatformInformation.PrintOs(), (string)claims["os"]!["name"]!);
        Assert.Equal("d1", (string)claims["deviceId"]!);
        // Only posture appears under onDemand, holding the script output without its newline;
        // "unknown" and "missing" add nothing.
        Assert.Equal("""{"posture":"disk ok"}""", claims["onDemand"]!.ToJsonString());
        // Across all three Collect calls the script was downloaded once.
        Assert.Equal(1, downloads);
    }

    [Fact]
    public void WebProviderTakesInformationFromTheBrowser()
    {
        // Before any web information is set, the locale is null.
        var provider = new WebSystemInformationProvider(_dir);
        Assert.Null(provider.GetLocale());
        // The web information is set through the ISystemInformationProvider interface; afterwards
        // the locale is expected in lower case and the platform to read "web".
        var browser = new BrowserInformation { Name = "Firefox", DeviceType = "desktop" };

        ((ISystemInformationProvider)provider).SetWebInformation("EN_US", "Ubuntu 22.04", "device-1", browser);

        Assert.Equal(("en_us", "device-1", "web"), (provider.GetLocale(), provider.DeviceInfo.DeviceId, provider.DeviceInfo.Platform));
        Assert.Same(browser, provider.GetCustomClaims()["browser"]);
        Assert.Equal(ApplicationVersion.Current().Version, provider.GetClientVersion());
        // Log paths are the application and driver subfolders of the data folder, each paired with
        // its label.
        Assert.Equal([(Path.Combine(_dir, "application"), "application"), (Path.Combine(_dir, "driver"), "driver")], provider.GetLogPaths());
        // A browser value that is not BrowserInformation gives InvalidCastException.
        Assert.Throws<InvalidCastException>(() => provider.SetWebInformation("en", "macOS", "d", "not a browser"));
    }

    [Fact]
    public void DesktopProviderKeepsItsDeviceIdAndListsEachDnsSuffixOnce()
    {
        // A second provider over the same folder must get the same device id, so the id is kept in
        // that folder.
        var id = new DesktopSystemInformationProvider(_dir).DeviceInfo.DeviceId;
        var provider = new DesktopSystemInformationProvider(_dir);
        Assert.Equal(id, provider.DeviceInfo.DeviceId);
        var suffixes = provider.GetDnsSuffixes().ToList();
        // The list must have no empty suffix and no duplicates, in the order the provider returns
        // them.
        Assert.Equal(suffixes.Where(s => s != "").Distinct(), suffixes);
    }

    private class JumpingClock(int stepMillis) : ITimeProvider
    {
        /// <summary>
        /// The start date is fixed; only the steps between reads matter.
        /// </summary>
        private DateTime _now = new(2024, 1, 1);

        /// <summary>
        /// Each read returns the current value and then moves forward, so consecutive reads differ
        /// by exactly stepMillis.
        /// </summary>
        public DateTime UtcNow
        {
            get
            {
                var now = _now;
                _now = _now.AddMilliseconds(stepMillis);
                return now;
            }
        }
    }

    private class ShHandler() : ScriptExtensionHandler(".sh")
    {
        /// <summary>
        /// The script path and its arguments go to /bin/sh as one argument string joined by a
        /// space.
        /// </summary>
        public override ProcessStartInfo CreateProcessInfo(string filePath, string args) => new("/bin/sh", $"{filePath} {args}");
    }

    /// <summary>
    /// Only ScriptsPath gets a value; the other settings keep their defaults and Wipe does nothing.
    /// </summary>
    private class FakeSettings : ISettingsManager
    {
        public string ScriptsPath { get; init; }
        public string Profile { get; set; }
        public IReadOnlyList<string> ProfilesControlledByAdminCollectives { get; set; }
        public bool IsService => false;
        public bool AutoStart { get; set; }
        public bool AutoSaml { get; set; }
        public bool KeepCredentials { get; set; }
        public bool PinCaching { get; set; }
        public bool NoIntroMessage { get; set; }
        public void Wipe() { }
    }
}
