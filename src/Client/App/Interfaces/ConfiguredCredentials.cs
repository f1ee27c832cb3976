using Shared.Cryptography;

namespace Shared.Client.App.Interfaces;

/// <summary>
/// The username and password a headless client configured for service mode. A new instance is
/// made for each change, so a consumer can tell a changed configuration by reference.
/// </summary>
public class ConfiguredCredentials(string username, SecureBytes securePassword)
{
    public string Username { get; } = username;

    public SecureBytes SecurePassword { get; } = securePassword;
}
