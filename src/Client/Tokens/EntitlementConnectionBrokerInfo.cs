/*
 * A site's connection broker from the token payload: its name and host.
 */
namespace Shared.Client.Tokens;

public class EntitlementConnectionBrokerInfo
{
    public string Name { get; init; }

    public string Host { get; init; }
}
