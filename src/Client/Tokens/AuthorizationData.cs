using System.Collections.Generic;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Tokens;

/// <summary>
/// The controller's answer to GET /authorization/: one entitlement token per site and the settings that come with it.
/// </summary>
public class AuthorizationData
{
    public AuthorizationData(List<EntitlementToken> tokens, string messageOfTheDay, ControllerDefinedClientSettings clientSettings, string trustedNetworkCheckDnsSuffix)
    {
        Tokens = tokens ?? new List<EntitlementToken>();
        MessageOfTheDay = messageOfTheDay;
        ClientSettings = clientSettings;
        TrustedNetworkCheckDnsSuffix = trustedNetworkCheckDnsSuffix;
    }

    public List<EntitlementToken> Tokens { get; }

    public string MessageOfTheDay { get; }

    public ControllerDefinedClientSettings ClientSettings { get; }

    public string TrustedNetworkCheckDnsSuffix { get; }

    public ProfileSettingsContract ProfileSettings { get; init; }
}
