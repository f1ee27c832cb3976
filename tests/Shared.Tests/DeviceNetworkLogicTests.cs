/*
 * Checks that DeviceNetworkLogic suspends once when the system's DNS suffixes include the trusted
 * suffix from the authorization data, and resumes once they no longer do. A test-only provider
 * supplies the suffixes, and the test changes them between Process passes on one advancing clock.
 */
using System.Collections.Generic;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Provider;
using Shared.Client.Tokens;

namespace Shared.Tests;

public class DeviceNetworkLogicTests
{
    [Fact]
    public void TheTrustedDnsSuffixSuspendsOnceAndLeavingTheNetworkResumes()
    {
        var tokens = new FakeTokenProvider { AuthorizationData = new AuthorizationData(new List<EntitlementToken>(), null, null, "corp.example") };
        var system = new DnsSuffixes();
        using var logic = new DeviceNetworkLogic(tokens, new SiteStatusProvider(), system);
        var events = new List<string>();
        logic.OnSuspend += () => events.Add("suspend");
        logic.OnResume += () => events.Add("resume");
        var now = Time.Now;
        logic.Initialize();

        logic.Process(now);
        // The test expects this entry to count as the trusted suffix despite its different case
        // and trailing dot.
        system.Suffixes = ["other.example", "Corp.Example."];
        logic.Process(now + 10);
        // More passes while the suffix is still present must not raise a second suspend.
        logic.Process(now + 31);
        logic.Process(now + 62);
        system.Suffixes = [];
        logic.Process(now + 93);

        Assert.Equal(new[] { "suspend", "resume" }, events);
    }

    /// <summary>
    /// Null system information with DNS suffixes set by the test.
    /// </summary>
    private sealed class DnsSuffixes : NullSystemInformationProvider, ISystemInformationProvider
    {
        public IEnumerable<string> Suffixes { get; set; } = [];

        /// <summary>
        /// The class lists ISystemInformationProvider again, so calls made through the interface
        /// reach this hiding method instead of the base one.
        /// </summary>
        public new IEnumerable<string> GetDnsSuffixes() => Suffixes;
    }
}
