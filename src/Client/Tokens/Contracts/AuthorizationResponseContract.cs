/*
 * EntitlementTokens has no default, so an absent field stays null.
 * TokenParser.ParseAuthorizationData treats that null as an empty list.
 */
using System.Collections.Generic;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Contracts;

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

    public ProfileSettingsContract ProfileSettings { get; set; }
}
