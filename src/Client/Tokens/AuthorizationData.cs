using System.Collections.Generic;
using Shared.Client.App;

namespace Shared.Client.Tokens;

public class AuthorizationData
{
    public List<EntitlementToken> Tokens { get; }

    public string MessageOfTheDay { get; }

    public ControllerDefinedClientSettings ClientSettings { get; }

    public string TrustedNetworkCheckDnsSuffix { get; }
}
