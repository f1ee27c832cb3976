namespace Shared.Client.Tokens;

public enum VpnProtocol
{
    None
}
