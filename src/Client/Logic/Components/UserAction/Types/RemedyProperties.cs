using System.Text.Json.Nodes;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.UserAction.Types;

/// <summary>
/// One remedy a gateway asks for before it lets the user in: Type is OtpAuthentication, PasswordAuthentication, Reason
/// or DisplayMessage; ClaimSuffix names the claim the answer earns; ProviderId is the MFA provider (OTP).
/// </summary>
public record RemedyProperties(string Type, string Message, string Name, string ClaimSuffix, Guid ProviderId)
{
    /// <summary>
    /// The same remedy asked by several gateways (or again) has the same key.
    /// </summary>
    public string LookupKey => ProviderId == Guid.Empty ? $"{Type}/{ClaimSuffix}" : $"{Type}/{ClaimSuffix}/{ProviderId}";

    public static RemedyProperties Parse(JsonNode remedy) => Serializer.ToObject<RemedyProperties>(remedy.ToJsonString());
}
