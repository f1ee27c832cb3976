/*
 * Deserialization target for the authentication answers. Its list properties start out as empty
 * lists, so an answer that omits a list field leaves it empty rather than null.
 * VerifiedDnsNamesJwts has no matching property in AuthenticationData.
 */
using System.Collections.Generic;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Tokens.Contracts;

/// <summary>
/// The body of the authentication answers (POST /authentication/, refresh, OTP, enter-password).
/// </summary>
public class AuthenticationResponseContract
{
    public string ClaimsToken { get; set; }

    public List<OnDemandClaimContract> OnDemandClaims { get; set; } = new();

    public List<DeviceScriptChecksumContract> DeviceScriptChecksums { get; set; } = new();

    public List<string> VerifiedDnsNamesJwts { get; set; } = new();

    public string OnBoardingCookie { get; set; }

    public List<string> DnsServers { get; set; } = new();

    public List<string> DnsSearchDomains { get; set; } = new();

    public bool BlockLocalDnsRequests { get; set; }

    public bool EnforceWindowsNetworkProfileAsDomain { get; set; }

    public PasswordWarningContract PasswordWarning { get; set; }

    public int? InactivityTimeoutMinutes { get; set; }

    public bool NetworkInactivityTimeoutEnabled { get; set; }
}
