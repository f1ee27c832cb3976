namespace Shared.Client.Types.RsaKey;

public class RsaKeyPair
{
    public string PublicKey { get; }
}
