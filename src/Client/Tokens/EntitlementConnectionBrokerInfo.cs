namespace Shared.Client.Tokens;

public class EntitlementConnectionBrokerInfo
{
    public string Name { get; }

    public string Host { get; }
}
