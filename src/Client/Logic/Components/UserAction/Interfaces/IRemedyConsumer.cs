using System.Text.Json.Nodes;

namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// Takes the remedies gateways ask for (an MFA code, a reason, a password...) so the user can be asked for them.
/// </summary>
public interface IRemedyConsumer
{
    /// <summary>
    /// Called from the control channel when a gateway refused a request until the remedy is given.
    /// </summary>
    void ConsumeRemedy(string siteId, string gatewayName, JsonNode remedy);

    /// <summary>
    /// The answers the gateway reads itself (reasons), sent with the next login or token update; null for none.
    /// </summary>
    JsonObject GetRemedyAnswers(string siteId, string gatewayName) => null;
}
