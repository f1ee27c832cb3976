using System.Collections.Generic;
using Shared.Client.App;

namespace Shared.Client.Tokens.Contracts;

/// <summary>
/// The body of GET /authorization/.
/// </summary>
public class AuthorizationResponseContract
{
    public List<string> EntitlementTokens { get; set; }

    public string MessageOfTheDay { get; set; }

    public ControllerDefinedClientSettings ClientSettings { get; set; }

    public string TrustedNetworkCheckDnsSuffix { get; set; }
}
