namespace Shared.Client.App.Interfaces;

public interface ISecureStorage
{
    event Action OnReload;

    void Wipe();

    void SaveFromBlob(string blob);

    string FetchOidcRefreshToken(string providerName);

    void RemoveOidcRefreshToken(string providerName);

    string FetchCaCertificate(string host, bool throwIfNotStoredInSystem);

    void StoreNextCaCertificate(string host, string certificate);

    string FetchClientCertificate(string storageName);

    void StoreClientCertificate(string storageName, string certificate);

    void RemoveClientCertificate(string storageName);
}
