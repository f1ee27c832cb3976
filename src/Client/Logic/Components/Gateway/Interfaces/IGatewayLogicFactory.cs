using Shared.Client.Logic.Components.ClientApps;

namespace Shared.Client.Logic.Components.Gateway.Interfaces;

/// <summary>
/// Makes the gateway logics of the entitled sites.
/// </summary>
public interface IGatewayLogicFactory
{
    IGatewayLogic? CreateGatewayLogic(string siteId, string gatewayName, string debugName, ClientAppSource clientAppSource);

    int GetNumberOfGateways(string siteId);
}
