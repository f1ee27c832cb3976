/*
 * Keeps the certificate, refresh-token and credential entries as named sections of string
 * key-value pairs in memory. Every store or real removal writes all sections back to one JSON
 * file. Fetch, Store, Remove, Wipe and the blob methods share one lock over the section
 * dictionary. Store and Remove raise OnChanged once the lock is released. SaveFromBlob replaces
 * everything from a blob and raises OnReload instead. A missing or unreadable file gives an empty
 * store rather than an error.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Shared.Client.App.Interfaces;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.App;

/// <summary>
/// ISecureStorage as one JSON file (secure-storage.json, owner-only on Unix) in the data folder.
/// The blob is the base64 of that JSON; it also carries the data folder's blob files (the web client's profiles and
/// settings) in the section "files", which SaveFromBlob writes back to the data folder.
/// </summary>
public class SecureStorage : ISecureStorage
{
    /// <summary>
    /// These names are the top-level keys of both the file and the blob, so renaming one leaves
    /// entries stored under the old name unreachable.
    /// </summary>
    private const string CaCertificates = "caCertificates";
    private const string NextCaCertificates = "nextCaCertificates";
    private const string ClientCertificates = "clientCertificates";
    private const string OidcRefreshTokens = "oidcRefreshTokens";
    private const string Credentials = "credentials";
    /// <summary>
    /// Present only in blobs: SaveFromBlob takes it out before saving, and ExportToBlob adds it to
    /// a copy, never to _sections.
    /// </summary>
    private const string Files = "files";

    private readonly object _lock = new();
    private readonly string _path;
    private readonly string _dataFolder;
    private readonly string[] _blobFiles;
    /// <summary>
    /// Wipe and SaveFromBlob replace the whole dictionary, so it is only read or changed under
    /// _lock.
    /// </summary>
    private Dictionary<string, Dictionary<string, string>> _sections;

    public SecureStorage(string dataFolder, params string[] blobFiles)
    {
        Directory.CreateDirectory(dataFolder);
        _dataFolder = dataFolder;
        _blobFiles = blobFiles;
        _path = Path.Combine(dataFolder, "secure-storage.json");
        _sections = Load();
    }

    public event Action OnReload;

    /// <summary>
    /// Raised after an entry was stored or removed (the web client's UI keeps the blob).
    /// </summary>
    public event Action OnChanged;

    private Dictionary<string, Dictionary<string, string>> Load()
    {
        if (!File.Exists(_path))
        {
            return new();
        }

        try
        {
            // A file that holds JSON null deserializes to null and also yields an empty store.
            return Serializer.ToObject<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(_path)) ?? new();
        }
        catch (Exception e) when (e is System.Text.Json.JsonException or IOException)
        {
            // Only JSON and IO errors are caught here; any other exception from reading escapes
            // the constructor.
            Log.Error($"Secure storage '{_path}' cannot be read and starts empty: {e.Message}");
            return new();
        }
    }

    private void Save()
    {
        // The JSON goes to a temporary file first and then replaces the real one, so a failed
        // write leaves the previous file whole; on Unix the owner-only mode is set before the
        // move, so the final file never exists with wider rights.
        string temporary = _path + ".tmp";
        File.WriteAllText(temporary, _sections.ToJson());
        if (!System.OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(temporary, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }

        File.Move(temporary, _path, true);
    }

    private string Fetch(string section, string key)
    {
        lock (_lock)
        {
            // A null key returns null here instead of reaching Dictionary.TryGetValue, which would
            // throw ArgumentNullException.
            return key != null && _sections.TryGetValue(section, out var values) && values.TryGetValue(key, out var value) ? value : null;
        }
    }

    private void Store(string section, string key, string value)
    {
        lock (_lock)
        {
            // A section is created on its first store, so an empty store has no sections at all.
            if (!_sections.TryGetValue(section, out var values))
            {
                values = new Dictionary<string, string>();
                _sections[section] = values;
            }

            // An existing key is overwritten; a null value is stored and later fetched as null.
            values[key] = value;
            Save();
        }

        // Raised only after Save returned and the lock was released.
        OnChanged?.Invoke();
    }

    private void Remove(string section, string key)
    {
        lock (_lock)
        {
            // A null key, a missing section or a missing key is a no-op: nothing is saved and no
            // event is raised.
            if (key == null || !_sections.TryGetValue(section, out var values) || !values.Remove(key))
            {
                return;
            }

            Save();
        }

        OnChanged?.Invoke();
    }

    /// <summary>
    /// Raises neither OnChanged nor OnReload; File.Delete does not throw when the file is already
    /// gone.
    /// </summary>
    public void Wipe()
    {
        lock (_lock)
        {
            _sections = new();
            File.Delete(_path);
        }
    }

    public void SaveFromBlob(string blob)
    {
        // A null or empty blob keeps the current contents unchanged.
        if (string.IsNullOrEmpty(blob))
        {
            return;
        }

        lock (_lock)
        {
            // A blob that is not base64 or not valid JSON throws here, before _sections is
            // replaced, so the old contents survive.
            string json = Encoding.UTF8.GetString(Convert.FromBase64String(blob));
            _sections = Serializer.ToObject<Dictionary<string, Dictionary<string, string>>>(json) ?? new();
            // Only names listed in _blobFiles are written back; other entries under "files" are
            // dropped, and listed files missing from the blob keep what is on disk.
            _sections.Remove(Files, out var files);
            foreach (var name in _blobFiles)
            {
                if (files?.TryGetValue(name, out var text) == true)
                {
                    File.WriteAllText(Path.Combine(_dataFolder, name), text);
                }
            }

            Save();
        }

        // OnReload rather than OnChanged, because the whole store and the data-folder files were
        // replaced at once.
        OnReload?.Invoke();
    }

    public string ExportToBlob()
    {
        lock (_lock)
        {
            // The listed files are read from disk at each export; a listed file that does not
            // exist is left out.
            var files = _blobFiles.Where(name => File.Exists(Path.Combine(_dataFolder, name)))
                .ToDictionary(name => name, name => File.ReadAllText(Path.Combine(_dataFolder, name)));
            // With files present, a new top-level dictionary is built so that adding "files" does
            // not change _sections; with none, _sections itself is serialized.
            var sections = files.Count == 0 ? _sections : new(_sections) { [Files] = files };
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(sections.ToJson()));
        }
    }

    public string FetchOidcRefreshToken(string providerName) => Fetch(OidcRefreshTokens, providerName);

    public void StoreOidcRefreshToken(string providerName, string refreshToken) => Store(OidcRefreshTokens, providerName, refreshToken);

    public void RemoveOidcRefreshToken(string providerName) => Remove(OidcRefreshTokens, providerName);

    public string FetchCaCertificate(string host, bool throwIfNotStoredInSystem) => Fetch(CaCertificates, host);

    public void StoreCaCertificate(string host, string certificate) => Store(CaCertificates, host, certificate);

    public string FetchNextCaCertificate(string host) => Fetch(NextCaCertificates, host);

    public void StoreNextCaCertificate(string host, string certificate) => Store(NextCaCertificates, host, certificate);

    public void RemoveNextCaCertificate(string host) => Remove(NextCaCertificates, host);

    public string FetchClientCertificate(string storageName) => Fetch(ClientCertificates, storageName);

    public void StoreClientCertificate(string storageName, string certificate) => Store(ClientCertificates, storageName, certificate);

    public void RemoveClientCertificate(string storageName) => Remove(ClientCertificates, storageName);

    public string FetchCredentials(string key) => Fetch(Credentials, key);

    public void StoreCredentials(string key, string credentials) => Store(Credentials, key, credentials);

    public void RemoveCredentials(string key) => Remove(Credentials, key);
}
