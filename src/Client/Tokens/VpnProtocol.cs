using System.Text.Json.Serialization;

namespace Shared.Client.Tokens;

/// <summary>
/// The tunnel protocol of a gateway, written as its name in the token ("Tls", "Udp").
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<VpnProtocol>))]
public enum VpnProtocol
{
    Tls,
    Udp
}
