using System.Text;

namespace Shared.Cryptography;

/// <summary>
/// A secret (password, PIN) kept as bytes that are cleared on Dispose.
/// </summary>
public class SecureBytes : IDisposable
{
    private readonly byte[] _bytes;

    public SecureBytes(string value) : this(Encoding.UTF8.GetBytes(value ?? ""))
    {
    }

    private SecureBytes(byte[] bytes)
    {
        _bytes = bytes;
    }

    public SecureBytes Clone() => new((byte[])_bytes.Clone());

    public string ToUnsecureString() => Encoding.UTF8.GetString(_bytes);

    public void Dispose()
    {
        Array.Clear(_bytes);
    }
}
