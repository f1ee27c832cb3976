/*
 * Keeps one username and password per profile id as JSON in secure storage, and reads them back
 * for automatic sign-in. Store turns the password into a prefixed string through Protect, and
 * TryFetch turns it back through Unprotect. Both read the crypto key anew on each call, so a key
 * that changes between store and fetch leaves encrypted passwords unreadable. Read failures that
 * are caught end as false from TryFetch.
 */
using System.Security.Cryptography;
using System.Text;
using Shared.Client.App.Interfaces;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Login.Handler;

/// <summary>
/// Username and password remembered per profile in secure storage. With a crypto key (from
/// AppSettings.CryptoKey, read on each use) the password is stored AES-GCM encrypted under the
/// SHA-256 of the key; without one it is stored as is and relies on the secure storage alone.
/// </summary>
public class RememberedCredentials(ISecureStorage secureStorage, Func<string> cryptoKey)
{
    /// <summary>
    /// The prefix records how the password was stored, so Unprotect can choose the matching
    /// reading; any other prefix is a format error.
    /// </summary>
    private const string EncryptedPrefix = "aes-gcm:";
    private const string PlainPrefix = "plain:";
    /// <summary>
    /// AES-GCM layout: a 12-byte nonce and a 16-byte tag, stored in front of the ciphertext, which
    /// is as long as the UTF-8 password.
    /// </summary>
    private const int NonceSize = 12;
    private const int TagSize = 16;

    /// <summary>
    /// The helper disposes the fetched password and returns true, so the &amp;&amp; gives
    /// TryFetch's result without keeping the secret.
    /// </summary>
    public bool Exists(string profileId) => TryFetch(profileId, out _, out var password) && Dispose(password);

    public void Store(string profileId, string username, SecureBytes password)
    {
        var stored = new StoredCredentials { Username = username, Password = Protect(password.ToUnsecureString()) };
        secureStorage.StoreCredentials(profileId, stored.ToJson());
        Log.Info($"Credentials of '{username}' remembered for '{profileId}'.");
    }

    public void Remove(string profileId)
    {
        secureStorage.RemoveCredentials(profileId);
    }

    /// <summary>
    /// False when nothing is stored, or when the stored password cannot be read with the current key.
    /// </summary>
    public bool TryFetch(string profileId, out string username, out SecureBytes password)
    {
        username = null;
        password = null;
        var json = secureStorage.FetchCredentials(profileId);
        // Missing or empty JSON means nothing is stored.
        if (string.IsNullOrEmpty(json))
        {
            return false;
        }

        try
        {
            var stored = Serializer.ToObject<StoredCredentials>(json);
            var plain = Unprotect(stored?.Password);
            // A record without a username, or whose password cannot be read, counts as absent.
            if (stored?.Username is null || plain is null)
            {
                return false;
            }

            username = stored.Username;
            password = new SecureBytes(plain);
            return true;
        }
        catch (Exception e) when (e is FormatException or CryptographicException or System.Text.Json.JsonException)
        {
            // Damaged base64, a failed tag check (wrong key or altered data) and broken JSON all
            // end here as false with a warning.
            Log.Warn($"Remembered credentials for '{profileId}' cannot be read: {e.Message}");
            return false;
        }
    }

    private string Protect(string password)
    {
        var key = cryptoKey();
        if (string.IsNullOrEmpty(key))
        {
            // Without a key the password is only base64 encoded, e.g. 'pw' is stored as
            // 'plain:cHc='.
            return PlainPrefix + Convert.ToBase64String(Encoding.UTF8.GetBytes(password));
        }

        // A fresh random nonce on each store, so storing the same password twice gives different
        // text.
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var plain = Encoding.UTF8.GetBytes(password);
        var cipher = new byte[plain.Length];
        var tag = new byte[TagSize];
        using (var aes = new AesGcm(DeriveKey(key), TagSize))
        {
            aes.Encrypt(nonce, plain, cipher, tag);
        }

        CryptographicOperations.ZeroMemory(plain);
        // Example: a 5-byte password gives 12 + 16 + 5 = 33 bytes, which is 44 base64 characters
        // after the prefix.
        return EncryptedPrefix + Convert.ToBase64String([.. nonce, .. tag, .. cipher]);
    }

    private string Unprotect(string value)
    {
        if (value is null)
        {
            return null;
        }

        if (value.StartsWith(PlainPrefix))
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(value[PlainPrefix.Length..]));
        }

        if (!value.StartsWith(EncryptedPrefix))
        {
            throw new FormatException("Unknown password format.");
        }

        var key = cryptoKey();
        // An encrypted password cannot be read without a key now; the null makes TryFetch return
        // false.
        if (string.IsNullOrEmpty(key))
        {
            Log.Warn("Remembered password is encrypted but no crypto key is set.");
            return null;
        }

        var data = Convert.FromBase64String(value[EncryptedPrefix.Length..]);
        // 28 bytes is the nonce and tag around an empty password; shorter data cannot hold them.
        if (data.Length < NonceSize + TagSize)
        {
            throw new FormatException("Encrypted password is too short.");
        }

        var plain = new byte[data.Length - NonceSize - TagSize];
        using var aes = new AesGcm(DeriveKey(key), TagSize);
        // Decrypt checks the tag and throws CryptographicException when the key or the data do not
        // match.
        aes.Decrypt(data.AsSpan(0, NonceSize), data.AsSpan(NonceSize + TagSize), data.AsSpan(NonceSize, TagSize), plain);
        return Encoding.UTF8.GetString(plain);
    }

    /// <summary>
    /// Hashing gives the 32 bytes AES-256 needs, so a key string of any non-empty length works.
    /// </summary>
    private static byte[] DeriveKey(string key) => SHA256.HashData(Encoding.UTF8.GetBytes(key));

    private static bool Dispose(SecureBytes password)
    {
        password.Dispose();
        return true;
    }

    private class StoredCredentials
    {
        public string Username { get; set; }

        public string Password { get; set; }
    }
}
