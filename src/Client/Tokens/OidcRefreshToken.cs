namespace Shared.Client.Tokens;

public class OidcRefreshToken
{
    public static OidcRefreshToken CreateFromJson(string json) => throw new NotImplementedException();

    public string Username { get; }

    public string RefreshToken { get; }
}
