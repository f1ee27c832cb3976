namespace Shared.Client.Tokens.Contracts;

public class AuthorizationResponseContract
{

}
