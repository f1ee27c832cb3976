/*
 * Immutable result of an authentication. The constructor stores the claims token and its
 * accompanying settings, and replaces each null list with an empty one, so readers never see a
 * null list. ClaimsToken, OnBoardingCookie, PasswordWarning and InactivityTimeoutMinutes may still
 * be null. WithClaimsToken builds a new object around a fresh token and passes along the same list
 * instances, so both objects share those lists.
 */
using System.Collections.Generic;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Tokens;

/// <summary>
/// The controller's answer to an authentication: the claims token and what comes with it.
/// </summary>
public class AuthenticationData
{
    public AuthenticationData(ClaimsToken claimsToken, List<OnDemandClaimContract> onDemandClaims, List<DeviceScriptChecksumContract> deviceScriptChecksums, string onBoardingCookie, List<string> dnsServers, List<string> dnsSearchDomains, bool blockLocalDnsRequests, bool enforceWindowsNetworkProfileAsDomain, PasswordWarningContract passwordWarning, int? inactivityTimeoutMinutes, bool networkInactivityTimeoutEnabled)
    {
        ClaimsToken = claimsToken;
        // A non-null list is kept as the same instance, not copied; only null is replaced.
        OnDemandClaims = onDemandClaims ?? new List<OnDemandClaimContract>();
        DeviceScriptChecksums = deviceScriptChecksums ?? new List<DeviceScriptChecksumContract>();
        OnBoardingCookie = onBoardingCookie;
        DnsServers = dnsServers ?? new List<string>();
        DnsSearchDomains = dnsSearchDomains ?? new List<string>();
        BlockLocalDnsRequests = blockLocalDnsRequests;
        EnforceWindowsNetworkProfileAsDomain = enforceWindowsNetworkProfileAsDomain;
        PasswordWarning = passwordWarning;
        InactivityTimeoutMinutes = inactivityTimeoutMinutes;
        NetworkInactivityTimeoutEnabled = networkInactivityTimeoutEnabled;
    }

    public ClaimsToken ClaimsToken { get; }

    public List<OnDemandClaimContract> OnDemandClaims { get; }

    public List<DeviceScriptChecksumContract> DeviceScriptChecksums { get; }

    public string OnBoardingCookie { get; }

    public List<string> DnsServers { get; }

    public List<string> DnsSearchDomains { get; }

    public bool BlockLocalDnsRequests { get; }

    public bool EnforceWindowsNetworkProfileAsDomain { get; }

    public PasswordWarningContract PasswordWarning { get; }

    /// <summary>
    /// Null means no timeout value was given; it is stored as null, not as zero.
    /// </summary>
    public int? InactivityTimeoutMinutes { get; }

    public bool NetworkInactivityTimeoutEnabled { get; }

    /// <summary>
    /// The same data with another claims token (a refresh returns only the token).
    /// </summary>
    public AuthenticationData WithClaimsToken(ClaimsToken claimsToken)
    {
        // The lists passed here can never be null, so the constructor's null replacement changes
        // nothing on this path.
        return new AuthenticationData(claimsToken, OnDemandClaims, DeviceScriptChecksums, OnBoardingCookie, DnsServers, DnsSearchDomains,
            BlockLocalDnsRequests, EnforceWindowsNetworkProfileAsDomain, PasswordWarning, InactivityTimeoutMinutes, NetworkInactivityTimeoutEnabled);
    }
}
