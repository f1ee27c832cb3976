namespace Shared.Client.App.Interfaces;

/// <summary>
/// Secrets and pinned certificates: CA certificates per controller host, VPN client certificates, OIDC refresh
/// tokens and remembered credentials. The whole store can be exported to and loaded from one text blob.
/// </summary>
public interface ISecureStorage
{
    /// <summary>
    /// Raised after the store was replaced from a blob.
    /// </summary>
    event Action OnReload;

    void Wipe();

    void SaveFromBlob(string blob);

    string ExportToBlob();

    string FetchOidcRefreshToken(string providerName);

    void StoreOidcRefreshToken(string providerName, string refreshToken);

    void RemoveOidcRefreshToken(string providerName);

    /// <summary>
    /// The stored CA of a controller host, or null. The flag only tells the caller's mode; this store is the system store.
    /// </summary>
    string FetchCaCertificate(string host, bool throwIfNotStoredInSystem);

    void StoreCaCertificate(string host, string certificate);

    string FetchNextCaCertificate(string host);

    void StoreNextCaCertificate(string host, string certificate);

    void RemoveNextCaCertificate(string host);

    string FetchClientCertificate(string storageName);

    void StoreClientCertificate(string storageName, string certificate);

    void RemoveClientCertificate(string storageName);

    string FetchCredentials(string key);

    void StoreCredentials(string key, string credentials);

    void RemoveCredentials(string key);
}
