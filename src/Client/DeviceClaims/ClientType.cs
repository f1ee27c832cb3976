namespace Shared.Client.DeviceClaims;

public enum ClientType
{
    Web
}
