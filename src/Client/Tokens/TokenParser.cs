namespace Shared.Client.Tokens;

public static class TokenParser
{
    public static ClaimsToken ParseClaimsToken(string claimsToken) => throw new NotImplementedException();

    public static string CreateDeviceClaimsToken(DeviceClaimsToken deviceClaimsToken) => throw new NotImplementedException();

    public static T ParseJwt<T>(string jwt, string publicKeyPem) => throw new NotImplementedException();

    public static AuthorizationData ParseAuthorizationData(Contracts.AuthorizationResponseContract response) => throw new NotImplementedException();
}
