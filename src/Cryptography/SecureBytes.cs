namespace Shared.Cryptography;

public class SecureBytes
{
    public SecureBytes Clone() => throw new NotImplementedException();
}
