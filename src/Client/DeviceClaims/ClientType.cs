namespace Shared.Client.DeviceClaims;

/// <summary>
/// The kind of UI the client serves: a desktop application or a web page.
/// </summary>
public enum ClientType
{
    Desktop,
    Web
}
