using System.Collections.Generic;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Tokens.Contracts;

public class AuthenticationResponseContract
{
    public string ClaimsToken { get; set; }

    public List<OnDemandClaimContract> OnDemandClaims { get; set; }

    public List<DeviceScriptChecksumContract> DeviceScriptChecksums { get; set; }

    public List<string> VerifiedDnsNamesJwts { get; set; }

    public string OnBoardingCookie { get; set; }

    public List<string> DnsServers { get; set; }

    public List<string> DnsSearchDomains { get; set; }

    public bool BlockLocalDnsRequests { get; set; }

    public bool EnforceWindowsNetworkProfileAsDomain { get; set; }

    public PasswordWarningContract PasswordWarning { get; set; }

    public int? InactivityTimeoutMinutes { get; set; }

    public bool NetworkInactivityTimeoutEnabled { get; set; }
}
