using System.Collections.Generic;

namespace Shared.Client.Tokens;

public class EntitlementSiteInfo
{
    public string Id { get; }

    public string Name { get; }

    public int ApiVersion { get; }

    public List<EntitlementGatewayInfo> Gateways { get; }

    public List<EntitlementConnectionBrokerInfo> ConnectionBrokers { get; }

    public bool EntitlementBasedRouting { get; }

    public List<string> Routes { get; }

    public List<string> ExcludedRoutes { get; }

    public string SpaKey { get; }

    public string SpaKeyName { get; }
}
