using Shared.Cryptography;

namespace Shared.Client.App.Interfaces;

public class ConfiguredCredentials
{
    public string Username { get; }

    public SecureBytes SecurePassword { get; }
}
