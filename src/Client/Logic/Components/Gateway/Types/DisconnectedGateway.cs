/*
 * JSON payload naming a site and a gateway. Its public readonly fields are serialized only because
 * of JsonInclude.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Gateway.Types
{
    public class DisconnectedGateway
    {
        [JsonInclude, JsonPropertyName("id")] public readonly string ConfigId;
        [JsonInclude, JsonPropertyName("site-id")] public readonly string SiteId;
        [JsonInclude, JsonPropertyName("gw-id")] public readonly string GatewayId;

        public DisconnectedGateway(string siteId, string gatewayId)
        {
            // Every instance carries the same fixed id string.
            ConfigId = "staticid";
            SiteId = siteId;
            GatewayId = gatewayId;
        }
    }
}
