/*
 * Watches the device's network adapters and DNS suffixes so it can report IP address changes and
 * suspend or resume when the device is on a trusted network. Initialize records the starting set
 * of adapter IPs and subscribes to operating-system address-change notifications, which reset the
 * check timer. The host then calls Process repeatedly with the current time. Once the 30-second
 * timer has timed out, Process compares the adapter IPs and raises OnIpAddressChange, restarts the
 * timer, and then checks the trusted DNS suffix. OnSuspend or OnResume is raised only when
 * _suspended changes. Initialize must run before Process, because _adapterIps stays null until
 * then.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.DeviceNetwork
{
    public class DeviceNetworkLogic : IDeviceNetworkLogic
    {
        private readonly ITokenProvider _tokenProvider;
        private readonly SiteStatusProvider _siteStatusProvider;
        private readonly ISystemInformationProvider _systemInformationProvider;
        private readonly RetryTimer _checkDeviceNetworkRetryTimer;
        /// <summary>
        /// True from the moment this instance raises OnSuspend until it raises OnResume.
        /// </summary>
        private bool _suspended;
        /// <summary>
        /// The last non-empty set of (lowercased adapter description, address text) pairs that was
        /// seen.
        /// </summary>
        private HashSet<(string description, string ip)> _adapterIps;
        /// <summary>
        /// Static, so every instance shares it. It holds the text of the last warned DNS error, so
        /// the same failure repeated on later checks is logged at debug level only.
        /// </summary>
        private static string? _loggedErrorMessage;
        private const int NetworkCheckFrequency = 30;
        private NetworkChangeSubscription _networkChangeSubscription;

        public DeviceNetworkLogic
        (
            ITokenProvider tokenProvider,
            SiteStatusProvider siteStatusProvider,
            ISystemInformationProvider systemInformationProvider
        )
        {
            _tokenProvider = tokenProvider;
            _siteStatusProvider = siteStatusProvider;
            _systemInformationProvider = systemInformationProvider;
            _checkDeviceNetworkRetryTimer = new(NetworkCheckFrequency, RetryTimer.Behavior.Inactive);
        }

        public event Suspend? OnSuspend;
        public event Resume? OnResume;
        public event IpAddressChange? OnIpAddressChange;

        public void Initialize()
        {
            Log.Debug("Getting initial network info.");
            _adapterIps = GetValidAdapterIps();
            Log.Info($"Initial network: {string.Join(", ", _adapterIps)}");
            // The subscription is kept so that Dispose can unsubscribe. Each OS address-change
            // event calls ResetTimer.
            _networkChangeSubscription = new NetworkChangeSubscription(ResetTimer);
        }

        /// <summary>
        /// Collects the unicast addresses of adapters that are Up, after dropping unspecified,
        /// loopback, link-local, broadcast, multicast and non-IP addresses. Any exception is logged
        /// and turns into an empty set, which Process treats as no change.
        /// </summary>
        private HashSet<(string description, string ip)> GetValidAdapterIps()
        {
            try
            {
                var result = new HashSet<(string description, string ip)>();
                foreach (var networkInterface in _systemInformationProvider.GetFilteredNetworkInterfaces())
                {
                    Log.Debug($"Checking adapter {networkInterface.Name}.");
                    // The description is lowercased before it goes into the pair, so two sets
                    // compare equal even when only the letter case of a description differs.
                    var description = networkInterface.Description.ToLower();
                    if (networkInterface.OperationalStatus != OperationalStatus.Up)
                    {
                        Log.Debug($"Adapter {networkInterface.Name} is ignored.");
                        continue;
                    }

                    foreach (var address in networkInterface.GetIPProperties().UnicastAddresses)
                    {
                        Log.Debug($"Processing address {address.Address} for adapter {networkInterface.Name}.");
                        // The address is 4 bytes for IPv4 and 16 for IPv6; the multicast and
                        // link-local tests use these bytes.
                        var bytes = address.Address.GetAddressBytes();
                        var ip = address.Address.ToString();
                        if (address.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            // Ignore if zero address range or loopback.
                            if (ip.StartsWith("0.") || ip.StartsWith("127.") || ip.StartsWith("169.254.") ||
                                ip == "255.255.255.255")
                            {
                                continue;
                            }

                            // Ignore if marked as multicast (first four bits are 1110)
                            if ((bytes[0] & 0b_1111_0000) == 0b_1110_0000)
                            {
                                continue;
                            }
                        }
                        else if (address.Address.AddressFamily == AddressFamily.InterNetworkV6)
                        {
                            // Ignore if IPv6 address is zero.
                            if (bytes.All(x => x == 0) ||
                                ip == "::1" || // Ignore loopback
                                (bytes[0] == 0b_1111_1110 && // Ignore link local address
                                 (bytes[1] & 0b_1100_0000) == 0b_1000_0000) ||
                                ip.StartsWith("2001::")) // Ignore discard address
                            {
                                continue;
                            }
                        }
                        else
                        {
                            continue;
                        }

                        result.Add((description, ip));
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                Log.Warn($"GetValidAdapterIps exception: {ex}");
            }

            return new();
        }

        public void Process(Time currentTime)
        {
            // While the site status says suspended but this instance has not suspended, nothing is
            // checked at all. Once this instance has suspended, checks go on, so leaving the
            // trusted network can still be detected.
            if (_siteStatusProvider.Suspended && !_suspended)
            {
                return;
            }

            if (!_checkDeviceNetworkRetryTimer.HasTimedOut(currentTime))
            {
                return;
            }

            var updatedAdapterIps = GetValidAdapterIps();
            if (updatedAdapterIps.Any() &&
                !_adapterIps.SetEquals(updatedAdapterIps))
            {
                Log.Info($"Device IP address has changed.\n" +
                         $"Before: {string.Join(", ", _adapterIps)}\n" +
                         $"After: {string.Join(", ", updatedAdapterIps)}");
                _adapterIps = updatedAdapterIps;
                OnIpAddressChange?.Invoke();
            }

            // The timer is restarted after the IP comparison and before the DNS check, so the next
            // check is a full interval away even if the DNS check throws inside a handler.
            _checkDeviceNetworkRetryTimer.RestartTimer(currentTime);

            // This is null when there is no authorization data.
            var trustedDnsSuffix = _tokenProvider.AuthorizationData?.TrustedNetworkCheckDnsSuffix;
            Log.Debug($"Checking trusted DNS Suffix '{trustedDnsSuffix}'.");
            // Matching suffixes are logged only while not suspended, so a device that stays on a
            // trusted network does not repeat the same lines on every check.
            var logWhatYouFind = !_suspended;
            if (IsDnsSuffixPresent(trustedDnsSuffix, logWhatYouFind))
            {
                if (!_suspended)
                {
                    Log.Info($"Running on a trusted network. Suspending.");
                    OnSuspend?.Invoke();
                    _suspended = true;
                }

                return;
            }

            if (_suspended)
            {
                Log.Info($"Running on an untrusted network. Resuming.");
                OnResume?.Invoke();
                _suspended = false;
            }
        }

        /// <summary>
        /// Returns false on any exception, so an error reading the DNS suffixes counts as an
        /// untrusted network and can trigger OnResume.
        /// </summary>
        private bool IsDnsSuffixPresent(string trustedDnsSuffix, bool logWhatYouFind)
        {
            try
            {
                var dnsSuffixes = _systemInformationProvider.GetDnsSuffixes();
                return dnsSuffixes.ContainsMatchingDnsSuffix(trustedDnsSuffix, logWhatYouFind);
            }
            catch (Exception ex)
            {
                var message =
                    $"Error when trying to check if DnsSuffix is set to verify if running in a trusted network. {ex.Message}";
                if (message != _loggedErrorMessage)
                {
                    _loggedErrorMessage = message;
                    Log.Warn(message);
                }
                else
                {
                    Log.Debug(message);
                }
            }

            return false;
        }

        /// <summary>
        /// This runs from the network-change callback. After the reset, a 3-second buffer is added
        /// through AddTimeoutBuffer.
        /// </summary>
        private void ResetTimer()
        {
            _checkDeviceNetworkRetryTimer.Reset();
            _checkDeviceNetworkRetryTimer.AddTimeoutBuffer(3);
        }

        /// <summary>
        /// Only the address-change subscription is released here; event handlers remain attached.
        /// </summary>
        public void Dispose()
        {
            _networkChangeSubscription?.Dispose();
        }
    }
}
