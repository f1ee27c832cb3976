namespace Shared.Client.Logic.Components.VpnDriver.Contracts;

/// <summary>
/// One control channel message for a site's gateway. Message is serialized to JSON as it is (a JSON node or object).
/// </summary>
public class VpnDriverControlChannelMessageContract
{
    public string SiteId { get; set; }

    public object Message { get; set; }
}
