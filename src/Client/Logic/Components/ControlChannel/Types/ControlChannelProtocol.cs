namespace Shared.Client.Logic.Components.ControlChannel.Types;

/// <summary>
/// The JSON-RPC 2.0 control channel between client and gateway: method and parameter names, and the error codes a
/// gateway answers with (error.data may carry "tokenId" and, for RemedyRequired, "remedy").
/// </summary>
public static class ControlChannelProtocol
{
    public const string Login = "login";
    public const string UpdateTokens = "updateTokens";
    public const string UnreachableSites = "unreachableSites";
    public const string UploadLogs = "uploadLogs";

    public const string ClaimsToken = "claimsToken";
    public const string EntitlementToken = "entitlementToken";
    public const string UntrustedClaimsToken = "untrustedClaimsToken";
    public const string ApiVersion = "apiVersion";
    public const string ClientApp = "clientApp";
    public const string Sites = "sites";
    public const string TokenId = "tokenId";
    public const string Remedy = "remedy";
    public const string UploadId = "uploadId";
    public const string RemedyAnswers = "remedyAnswers";

    public const int ClaimsTokenInvalid = -32001;
    public const int NewClaimsTokenRequired = -32002;
    public const int NewEntitlementTokenRequired = -32003;
    public const int SessionNotFound = -32004;
    public const int InvalidDeviceClaims = -32005;
    public const int ApiVersionIncompatible = -32006;
    public const int OperationFailed = -32007;
    public const int RemedyRequired = -32008;
    public const int Rejected = -32009;
    public const int MethodNotFound = -32601;
}
