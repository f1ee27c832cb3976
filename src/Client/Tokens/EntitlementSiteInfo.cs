/*
 * Deserialized from the site object of an entitlement token payload. Gateways and
 * ConnectionBrokers default to empty lists. Routes, ExcludedRoutes and Apps have no default and
 * stay null when the payload omits them, so readers must check those for null.
 */
using System.Collections.Generic;
using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.Tokens;

/// <summary>
/// The "site" object of an entitlement token payload.
/// </summary>
public class EntitlementSiteInfo
{
    public string Id { get; init; }

    public string Name { get; init; }

    public int ApiVersion { get; init; }

    public List<EntitlementGatewayInfo> Gateways { get; init; } = new();

    public List<EntitlementConnectionBrokerInfo> ConnectionBrokers { get; init; } = new();

    public bool EntitlementBasedRouting { get; init; }

    public List<string> Routes { get; init; }

    public List<string> ExcludedRoutes { get; init; }

    public string SpaKey { get; init; }

    public string SpaKeyName { get; init; }

    public List<AppShortcut> Apps { get; init; }
}
