namespace Shared.Client.App.Interfaces;

public interface IConfiguratorManager
{
    /// <summary>
    /// Null until both a username and a password are configured.
    /// </summary>
    ConfiguredCredentials GetCredentials();

    string Username { get; set; }

    /// <summary>
    /// Takes ownership of the given password; the previous one is disposed.
    /// </summary>
    void SetPassword(Cryptography.SecureBytes password);

    bool HasPassword { get; }
}
