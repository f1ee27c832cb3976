/*
 * Holds the service-mode username and password under one lock and hands out one cached
 * ConfiguredCredentials object until either value changes. Setting either value clears the cache,
 * so the next GetCredentials builds a new object, and callers can detect a change by comparing
 * references.
 */
using Shared.Client.App.Interfaces;
using Shared.Cryptography;

namespace Shared.Service.Configurator;

/// <summary>
/// Keeps the service-mode credentials in memory only; a restarted service waits for a headless
/// client to configure them again.
/// </summary>
public class ConfiguratorManager : IConfiguratorManager
{
    private readonly object _lock = new();
    private string _username;
    private SecureBytes _password;
    private ConfiguredCredentials _credentials;

    public string Username
    {
        get
        {
            lock (_lock)
            {
                return _username;
            }
        }
        set
        {
            lock (_lock)
            {
                _username = value;
                _credentials = null;
            }
        }
    }

    public bool HasPassword
    {
        get
        {
            lock (_lock)
            {
                return _password is not null;
            }
        }
    }

    public void SetPassword(SecureBytes password)
    {
        lock (_lock)
        {
            _credentials = null;
            // The manager owns the password it is given: the previous one is disposed, which
            // clears its bytes.
            _password?.Dispose();
            _password = password;
        }
    }

    public ConfiguredCredentials GetCredentials()
    {
        lock (_lock)
        {
            if (string.IsNullOrEmpty(_username) || _password is null)
            {
                return null;
            }

            // The same instance is returned until Username or SetPassword resets it;
            // ServiceUiHandler relies on that reference to avoid answering twice with the same
            // credentials.
            return _credentials ??= new ConfiguredCredentials(_username, _password);
        }
    }
}
