/*
 * Talks to the controller's REST API through an injected IRestFetcher. Each public method builds a
 * request contract and, usually, a bearer Authorization header from a claims token, then calls
 * Request. Request puts an HTTP verb in front of the path ("GET:" or "POST:") and turns a
 * not-acceptable HTTP error into a ControllerApiVersionIncompatibleException. Login-style calls go
 * through RequestAuthenticationResponse, which removes device script data unless a signed Verified
 * DNS Names JWT lists the configured hostname or its SHA-256 hash. OTP seed initialization keeps a
 * per-instance flag so that, once POST has been rejected, later calls go straight to GET.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Extensions;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Controller;

public class ControllerFetcher : IControllerFetcher
{

    /// <summary>
    /// All requests and uploads go through this transport. Dispose disposes it, so the fetcher
    /// passed to the constructor should not be reused after this instance is disposed.
    /// </summary>
    private IRestFetcher _fetcher;
    /// <summary>
    /// Used only to match Verified DNS Names JWTs: it is compared directly against their Names and,
    /// hashed with SHA-256, against their Hashes. UploadLogs takes its own hostname argument
    /// instead.
    /// </summary>
    private string _hostname;
    
    /// <summary>
    /// Relative paths. Callers add a "GET:" or "POST:" prefix to choose the verb, and fill
    /// templates containing {0} or {1} with string.Format.
    /// </summary>
    private const string UriAuthentication = "/authentication/";
    private const string UriAuthenticationRefresh = "/authentication/refresh-token";
    /// <summary>
    /// The GET form carries the provider id in the query string. The POST form below sends it in
    /// the body together with the user's password.
    /// </summary>
    private const string UriInitializeOtpSeedGet = "/authentication/otp/initialize/?provider_id={0}";
    private const string UriInitializeOtpSeedPost = "/authentication/otp/initialize/";
    private const string UriOtpAuthentication = "/authentication/otp/";
    private const string UriInitializeOnBoardingOtpSeed = "/authentication/on-boarding/otp/initialize/";
    private const string UriOnBoardingOtpAuthentication = "/authentication/on-boarding/otp/";
    private const string UriAuthorization = "/authorization/";
    private const string UriEnterPassword = "/authentication/enter-password";
    private const string UriSignCertificate = "/certificate-authority/csr/client/";
    private const string UriCaCertificate = "/certificate-authority/ca/";
    private const string UriNextCaCertificate = "/certificate-authority/ca/next";
    private const string UriProviderNames = "/identity-providers/";
    private const string UriProviderNamesId = "/identity-providers/by-id/";
    private const string UriDeviceScriptsDownload = "/device-scripts/download";
    /// <summary>
    /// {0} is the log id and {1} the hostname. UploadLogs inserts both with string.Format and does
    /// not escape them.
    /// </summary>
    private const string UriUploadLogs = "/logs/{0}?hostname={1}";
    private const string UriLogout = "/authentication/logout/";

    public ControllerFetcher(IRestFetcher fetcher, string hostname)
    {
        _fetcher = fetcher;
        _hostname = hostname;
    }

    public void Connect()
    {
        _fetcher.Connect();
    }

    public void Dispose()
    {
        // The null-conditional call means Dispose does nothing if the constructor received a null
        // fetcher.
        _fetcher?.Dispose();
    }

    /// <summary>
    /// claimsToken must not be null because its Token is read. When a device claims token is given,
    /// it is added as UntrustedClaimsToken; Authorize is the only caller here that passes one.
    /// </summary>
    private static AuthorizationHeader CreateAuthorizationHeader(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken = null)
    {
        AuthTokenContract authTokenContract;
        
        if (deviceClaimsToken != null)
        {
            authTokenContract = new AuthTokenContract
            {
                ClaimsToken = claimsToken.Token,
                UntrustedClaimsToken = TokenParser.CreateDeviceClaimsToken(deviceClaimsToken)
            };
        }
        else
        {
            authTokenContract = new AuthTokenContract
            {
                ClaimsToken = claimsToken.Token
            };
        }

        AuthorizationHeader header = new AuthorizationHeader
        {
            Authorization = CreateAuthorizationBearer(authTokenContract)
        };
        
        // Only the header length is logged, never its contents.
        Log.Debug($"AuthorizationHeader size={header.Authorization.Length}");
        return header;
    }

    private static string CreateAuthorizationBearer(AuthTokenContract claimsTokenContract)
    {
        // The value is "Bearer " followed by standard Base64 of the contract's UTF-8 JSON. For
        // example, 30 JSON bytes become 40 Base64 characters, giving a 47-character header.
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(claimsTokenContract);
        return "Bearer " + Convert.ToBase64String(bytes);
    }

    /// <summary>
    /// Forwards the call unchanged, including the verb-prefixed location, a body that may be null,
    /// and extraTimeout. Only HttpNotAcceptableException is translated; every other exception
    /// reaches the caller as-is.
    /// </summary>
    private TOut Request<TOut, TIn>(string location, TIn data, AuthorizationHeader header = null, int extraTimeout = 0)
        where TOut : new()
    {
        try
        {
            return _fetcher.Fetch<TOut, TIn>(location, data, header, extraTimeout);    
        }
        catch (HttpNotAcceptableException e)
        {
            // The response body is parsed into an error contract so callers can inspect the
            // incompatibility details. The original exception is kept as the inner exception.
            NotAcceptableRestErrorContract errorContract = NotAcceptableRestErrorContract.FromBody(e.Body);
            throw new ControllerApiVersionIncompatibleException(e.Message, e, errorContract);
        }
    }

    public void ResetConnection()
    {
        _fetcher.ResetConnection();
    }
    
    /// <summary>
    /// Verify and parse a Verified DNS Names JWT.
    /// </summary>
    /// <param name="jwt">The JWT to verify and parse.</param>
    /// <returns>The resulting contract when verification succeeds or null when it fails.</returns>
    private static (VerifiedDnsNamesContract contract, bool isTest) VerifyAndParseVerifiedDnsNamesJwt(string jwt)
    {
        // Two embedded public keys are used. The production key is tried first and the test key
        // only as a fallback. The isTest flag in the result tells the caller which key succeeded,
        // so it can apply a stricter lifetime limit to test-signed tokens.
        const string prdPublicKey =
            """
            -----BEGIN PUBLIC KEY-----
            MIICIjANBgkqhkiG9w0BAQEFAAOCAg8AMIICCgKCAgEAvenix6gDvilaDj0pXhGq
            ny/0xjItrak/CFBd86KR236wStVJvvs6JxyxLKropXoW3dsdh3U+6U4G/IKcoAbY
            sAvBNk82Zeimz/6NiI+1XGwqZN54loYYm+uOyKUntYo6nvil1jKqQSuC6a97vBpv
            j6r2xQ/L9N2GO7Z1ozBLSll0VOWlNFjA92BMsjneUKtKvm2jLmqY58c3l9f7fTF1
            LGhpnvbLE4jHXnVsVLSMIfKQXjxIQMB6vry9+E56NsnBQ16in9V2a3J4oJvY6+HE
            7xt3ZVVczZS07nLyGyZFRmh0VEPdEN7UhWo8nh41WACB+DxOZ6tvnABLZfBz4P6c
            Z/L2Q9gUy7idirodz1Hy5jqiQcpuosqneRc+MDncIyYT5IFrJwTvUYXdf5/vf7MY
            h+kaRBf4TOmKEWKoX8A9/h1FwmKvJSrM2QbvTkGk5QAV3zxQVrTVqQSC6Cp6oXlF
            d/TYLWnPG1er+rnb/QDHaqE02yZl5HFWSxrt0N+P+zK8WQTaox5wZJBSnYNE02Dn
            h/Pq8fqi/l+0F65r6chhb8H91noCAnGcZ/uq0/eSGVMI6gav68i072IszdnpoHLu
            Mrjy8+MQwzNsctPSQEyTC8zrOwHA7lY66TjLzR1PLdqwjjuBYRr2tBFX+8cLUGEw
            F4CrMJMtwrQWxbSawVLqP+ECAwEAAQ==
            -----END PUBLIC KEY-----
            """;

        const string testPublicKey =
            """
            -----BEGIN PUBLIC KEY-----
            MIICIjANBgkqhkiG9w0BAQEFAAOCAg8AMIICCgKCAgEAtAAi7b2wq9tyczYO1JYc
            e71ieFC74/VgcvyQa9S7zJ5mog8W7k5kMx98TpXPMAR+979W9uVFqHVprAYuPD4v
            9MKy5MRwyCoknvLK3aisB9Gt89uIx/jYeauoZNdWXXEvVL5IkHa4Y92qY1yuWh47
            jHnxzP4DhRkYvkC/p6hLQWNCN8hmcCxMEFScvHE2/0S/FCLQevTSYpQ9GI6RXZeo
            vEMhsU8uLzS3Serb1IbemLrPO73mBzZXxRlGFuMdwmJ1thtN5Aj/mMAr6pyDN2V3
            UjpqH4jLAGvTcwDzL5bAD2HS69H5DseLP79/KxkWcdewYy+lqGW78cqmNSQMmqgK
            4sATbuwnnyMvbpBVQFKjjU8Oy8POi3xwUfWAuKiSu4gHZX2UtJlpgVnOGaoDbmwE
            I8WuqgbVPjrRVtZ6kmhT305h8hKoLDlYv34KauYeFsz2WBFdj95KULsQxWVIrZlA
            vE0Fp4h30Lw0SOMyEL/3VarLEHwDbDqK/2pmu70WtZ9q7kcT4pwLHPRvzF79+BX/
            +mvJImgmmbsixTvkNrRLTF3Z/EWvqOEbboZTjk19/t8HVvp1YkZoRXtlHwWhwKpZ
            uXLvyz/b3LG4MS3l1s3HzSnntp2HTCUNtiELBFBOMwlqpm6HzyutT1mNRLTIW7+J
            MRrFkhPQTRUra1HH26mdPu8CAwEAAQ==
            -----END PUBLIC KEY-----
            """;

        // Only a CryptographicException from the production attempt leads to a retry with the test
        // key. A FormatException from that first attempt skips the test key. A FormatException
        // thrown during the retry is not caught by the outer handler and reaches the caller.
        try
        {
            VerifiedDnsNamesContract contract = TokenParser.ParseJwt<VerifiedDnsNamesContract>(jwt, prdPublicKey);
            return (contract, false);
        }
        catch (CryptographicException ce)
        {
            try
            {
                Log.Warn($"Failed to verify Verified DNS Names JWT. {ce.Message}. Will try with the test key.");
                VerifiedDnsNamesContract contract = TokenParser.ParseJwt<VerifiedDnsNamesContract>(jwt, testPublicKey);
                return (contract, true);
            }
            catch (CryptographicException)
            {
                // The message logged here is from the first, production-key failure, not from the
                // retry.
                Log.Warn($"Failed to verify Verified DNS Names JWT with the test key as well. {ce.Message}. Ignoring it.");
            }
        }
        catch (FormatException fe)
        {
            Log.Warn($"Format error on Verified DNS Names JWT. {fe.Message}. Ignoring it.");
        }

        // Every failure handled above ends here with a null contract, which the caller treats as
        // an unusable token.
        return (null, false);
    }

    /// <summary>
    /// Checks the JWTs in order and returns true at the first one that verifies, has not expired,
    /// passes the test-key lifetime limit, and lists the hostname or its hash. An empty list, or
    /// one where no JWT qualifies, returns false.
    /// </summary>
    private bool IsVerifiedDnsNamesJwtsContainControllerHostname(List<string> verifiedDnsNamesJwts)
    {
        // Hashed once before the loop. The Hashes claim is matched against this hash instead of
        // the plain name.
        string hostnameHash = Crypto.ComputeSha256Hash(_hostname);
        
        Log.Debug($"Validating Verified DNS Names JWTs for Controller Hostname. Hostname: {_hostname}, Hash: {hostnameHash}");
        
        foreach (string jwt in verifiedDnsNamesJwts)
        {
            (VerifiedDnsNamesContract contract, bool isTest) = VerifyAndParseVerifiedDnsNamesJwt(jwt);

            if (contract != null)
            {
                Log.Debug($"Successfully verified Verified DNS Names JWT. Expiration: {contract.Expiration}, " +
                          $"Names: {contract.Names.ToArrayString()}, Hashes: {contract.Hashes.ToArrayString()}");
                
                // Expiration is compared with UTC time, so the comparison only holds if the parsed
                // value is in UTC.
                if (contract.Expiration < DateTime.UtcNow)
                {
                    Log.Warn("Verified DNS Names JWT is expired. Ignoring it.");
                    continue;
                }
                
                // Test-signed tokens must expire within 7 days. For example, one expiring in 10
                // days is skipped, while one expiring in 5 days goes on to the hostname checks.
                // Production-signed tokens have no such limit.
                if (isTest && (contract.Expiration - DateTime.UtcNow).TotalDays > 7)
                {
                    Log.Warn("Verified DNS Names JWT is signed by test key and is valid for more than 7 days. Ignoring it.");
                    continue;
                }
                
                // Uses the collection's Contains, so the name must equal _hostname exactly,
                // including letter case.
                if (contract.Names.Contains(_hostname))
                {
                    return true;
                }

                if (contract.Hashes.Contains(hostnameHash))
                {
                    return true;
                }
            }
        }
        
        return false;
    }

    /// <summary>
    /// POSTs the contract, parses the returned claims token, and decides whether the device script
    /// data in the response may be kept.
    /// </summary>
    private AuthenticationData RequestAuthenticationResponse<TContract>(TContract authenticationContract, AuthorizationHeader authorizationHeader, string location, int extraTimeout = 0)
    {
        AuthenticationResponseContract response = Request<AuthenticationResponseContract, TContract>($"POST:{location}", authenticationContract, authorizationHeader, extraTimeout);

        ClaimsToken token = TokenParser.ParseClaimsToken(response.ClaimsToken);
        List<OnDemandClaimContract> onDemandClaims = response.OnDemandClaims;
        List<DeviceScriptChecksumContract> scriptChecksums = response.DeviceScriptChecksums;

        // Filtering happens only when script checksums were received. With an empty checksum list,
        // on-demand claims, including any "runScript" ones, pass through untouched even if no JWTs
        // came back.
        if (scriptChecksums.Count > 0)
        {
            if (response.VerifiedDnsNamesJwts.Count == 0)
            {
                Log.Warn("Received Device Claim Scripts but no Verified DNS Names. Scripts will be ignored.");

                // Removes the "runScript" on-demand claims and clears the checksums together,
                // leaving all other on-demand claims in place.
                onDemandClaims = onDemandClaims.Where(claim => claim.Command != "runScript").ToList();
                scriptChecksums = new List<DeviceScriptChecksumContract>();
            }
            else if (!IsVerifiedDnsNamesJwtsContainControllerHostname(response.VerifiedDnsNamesJwts))
            {
                Log.Warn("Verified DNS Names JWTs are invalid or do not contain the Controller Hostname. Scripts will be ignored.");
                
                onDemandClaims = onDemandClaims.Where(claim => claim.Command != "runScript").ToList();
                scriptChecksums = new List<DeviceScriptChecksumContract>();
            }
        }

        // All remaining response fields are passed through without change.
        return new AuthenticationData(
            token,
            onDemandClaims,
            scriptChecksums,
            response.OnBoardingCookie,
            response.DnsServers,
            response.DnsSearchDomains,
            response.BlockLocalDnsRequests,
            response.EnforceWindowsNetworkProfileAsDomain,
            response.PasswordWarning,
            response.InactivityTimeoutMinutes,
            response.NetworkInactivityTimeoutEnabled);
    }

    /// <summary>
    /// Once _oldController is true, the password argument is no longer sent; the GET request
    /// carries only the provider id.
    /// </summary>
    public IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string password)
    {
        if (_oldController)
        {
            return OldInitializeOtpSeed(claimsToken, providerId);
        }
        else
        {
            Log.Trace("[InitializeOtpSeed]");
            AuthorizationHeader header = CreateAuthorizationHeader(claimsToken);

            try
            {
                OtpInitializationResponseContract response = Request<OtpInitializationResponseContract, object>($"POST:{UriInitializeOtpSeedPost}",  new OtpInitializeRequestContract
                {
                    UserPassword = password,
                    ProviderId = providerId.ToString()
                }, header);
                return response.ToSeed();
            }
            catch (HttpNotAllowedException)  // POST not allowed on older controllers
            {
                // The flag is set before the fallback call, so later calls on this instance skip
                // the POST attempt. Access to the flag is not synchronized.
                _oldController = true;
                Log.Info("OTP initialization with POST is not supported on this controller. Will try GET.");
                return OldInitializeOtpSeed(claimsToken, providerId);
            }
            
        }
    }

    /// <summary>
    /// Starts false for each instance and is only ever set to true, inside InitializeOtpSeed.
    /// </summary>
    private bool _oldController = false;

    private IOtpSeed OldInitializeOtpSeed(ClaimsToken claimsToken, Guid providerId)
    {
        Log.Trace("[InitializeOtpSeed]");
        AuthorizationHeader header = CreateAuthorizationHeader(claimsToken);

        // The Guid is formatted by string.Format in its default hyphenated form, which contains
        // only hex digits and hyphens, so it is placed in the query string without escaping.
        OtpInitializationResponseContract response = Request<OtpInitializationResponseContract, object>($"GET:{string.Format(UriInitializeOtpSeedGet, providerId)}", null, header);
        return response.ToSeed();
    }

    /// <summary>
    /// The header is sent only when a claims token exists. onBoardingCookie replaces any cookie
    /// that CreateAuthenticationContract set on the contract.
    /// </summary>
    public AuthenticationData GetClaimsToken(IdentityProvider provider, DeviceInfo deviceInfo, ClaimsToken claimsToken, string onBoardingCookie)
    {
        Log.Debug($"Credentials '{provider}'");
        LoginContract loginContract = provider.CreateAuthenticationContract(deviceInfo);
        loginContract.OnBoardingCookie = onBoardingCookie;
        AuthorizationHeader header = null;
        if (claimsToken != null)
        {
            header = CreateAuthorizationHeader(claimsToken);
        }
        return RequestAuthenticationResponse(loginContract, header, UriAuthentication);
    }

    public ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken)
    {
        Log.Debug("Refreshing ClaimsToken");
        AuthorizationHeader header = CreateAuthorizationHeader(claimsToken);
        // A GET with a null body; the AuthTokenContract type argument only satisfies the generic
        // signature.
        AuthenticationResponseContract response = Request<AuthenticationResponseContract, AuthTokenContract>($"GET:{UriAuthenticationRefresh}", null, header);
        return TokenParser.ParseClaimsToken(response.ClaimsToken);
    }

    public AuthorizationData Authorize(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken)
    {
        // Passed to Request as extraTimeout, in whatever unit the fetcher uses.
        const int timeout = 5;
        try
        {
            AuthorizationHeader header = CreateAuthorizationHeader(claimsToken, deviceClaimsToken);
            AuthorizationResponseContract response = Request<AuthorizationResponseContract, AuthTokenContract>($"GET:{UriAuthorization}", null, header, timeout);
            return TokenParser.ParseAuthorizationData(response);

        }
        catch (ArgumentNullException)
        {
            // Logs the device claims token to help trace the null key, then rethrows so the caller
            // still sees the original exception.
            Log.Error("System.Text.Json claims there is a null key. " + deviceClaimsToken);
            throw;
        }
    }

    public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo)
    {
        Log.Trace("[InitializeOnBoardingOtpSeed]");
        LoginContract loginContract = provider.CreateAuthenticationContract(deviceInfo);

        // Sent without an Authorization header; the login contract alone identifies the device and
        // user.
        OtpInitializationResponseContract response = Request<OtpInitializationResponseContract, LoginContract>($"POST:{UriInitializeOnBoardingOtpSeed}", loginContract);

        return response.ToSeed();
    }

    public AuthenticationData OnBoardWithOtp(IdentityProvider provider, ClaimsToken claimsToken, DeviceInfo deviceInfo, string otp, string onBoardingRadiusState, int extraTimeout)
    {
        Log.Trace("[OnBoardWithOtp]");
        LoginContract loginContract = provider.CreateAuthenticationContract(deviceInfo);

        // The OTP and the RADIUS state are nested in the login contract, and the on-boarding OTP
        // endpoint receives them together.
        loginContract.Otp = new OnBoardingOtp
        {
            Otp = otp,
            State = onBoardingRadiusState,
        };

        AuthorizationHeader header = null;
        if (claimsToken != null)
        {
            header = CreateAuthorizationHeader(claimsToken);
        }

        return RequestAuthenticationResponse(loginContract, header, UriOnBoardingOtpAuthentication, extraTimeout);
    }

    public ClaimsToken GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info)
    {
        Log.Debug($"'{info}'");
        AuthorizationHeader header = CreateAuthorizationHeader(claimsToken);

        OtpContract contract;
        // A RADIUS contract is chosen only when State is non-empty. A null or "" State gives a
        // regular OtpContract without State.
        if (!string.IsNullOrEmpty(info.State)) // RADIUS OTP
        {
            contract = new RadiusOtpContract
            {
                ClaimSuffix = info.RemedyProperties.ClaimSuffix,
                Otp = info.Otp,
                ProviderId = info.RemedyProperties.ProviderId,
                State = info.State,
            };
        }
        else // regular OTP
        {
            contract = new OtpContract
            {
                ClaimSuffix = info.RemedyProperties.ClaimSuffix,
                Otp = info.Otp,
                ProviderId = info.RemedyProperties.ProviderId,
            };
        }

        // info.Timeout is passed as extraTimeout. The declared OtpContract type also covers the
        // RadiusOtpContract subclass.
        AuthenticationResponseContract response = Request<AuthenticationResponseContract, OtpContract>($"POST:{UriOtpAuthentication}", contract, header, info.Timeout);
        return TokenParser.ParseClaimsToken(response.ClaimsToken);
    }

    public ClaimsToken GetEnterPasswordClaimsToken(ClaimsToken claimsToken, EnterPasswordInfo info)
    {
        Log.Debug($"'{info}'");
        AuthorizationHeader header = CreateAuthorizationHeader(claimsToken);

        // A Guid.Empty provider id is sent as null instead of the all-zero string. Any other id is
        // sent as its string form.
        var contract = new EnterPasswordContract
        {
            ClaimSuffix = info.RemedyProperties.ClaimSuffix,
            SamlResponse = info.SamlToken,
            IdToken = info.IdToken,
            SignedData = info.SignedData,
            Password = info.Password,
            ProviderId = info.RemedyProperties.ProviderId != Guid.Empty ? info.RemedyProperties.ProviderId.ToString() : null,
        };

        // Script filtering still runs inside RequestAuthenticationResponse, but only the claims
        // token is returned.
        return RequestAuthenticationResponse(contract, header, UriEnterPassword).ClaimsToken;
    }

    public string SignVpnCertificate(ClaimsToken claimsToken, string publicKey)
    {
        AuthorizationHeader header = CreateAuthorizationHeader(claimsToken);
        PublicKeyContract publicKeyContract = new PublicKeyContract { PublicKey = publicKey };
        // The null-conditional access returns null if the fetcher returns no contract.
        return Request<CertificateContract, PublicKeyContract>($"POST:{UriSignCertificate}", publicKeyContract, header)?.Certificate;
    }

    public string GetCaCertificate()
    {
        Log.Debug("Retrieve CaCertificate");
        // Sent without a header, so this call needs no claims token.
        return Request<CertificateContract, object>($"GET:{UriCaCertificate}", null)?.Certificate;
    }
    
    public string GetNextCaCertificate(ClaimsToken claimsToken)
    {
        Log.Debug("Retrieve next CaCertificate");
        AuthorizationHeader header = CreateAuthorizationHeader(claimsToken);
        return Request<CertificateContract, object>($"GET:{UriNextCaCertificate}", null, header)?.Certificate;
    }

    public ProviderNameObject GetProviderByName(string name)
    {
        try
        {
            // The name is escaped before being appended to the path. Only not-found maps to null;
            // other errors propagate.
            return Request<ProviderNameObject, object>($"GET:{UriProviderNames}{Uri.EscapeDataString(name)}", null);
        }
        catch (HttpNotFoundException)
        {
            return null;
        }
    }
    
    public ProviderNameObject GetProviderById(Guid id)
    {
        try
        {
            return Request<ProviderNameObject, object>($"GET:{UriProviderNamesId}{Uri.EscapeDataString(id.ToString())}", null);
        }
        catch (Exception e) when (e is HttpNotFoundException or System.IO.IOException)
        {
            return null;
        }
    }

    public List<DeviceScriptFileContract> DownloadScripts(ClaimsToken claimsToken, IEnumerable<string> scriptsToDownload)
    {
        Log.Debug("Downloading scripts");
        AuthorizationHeader header = CreateAuthorizationHeader(claimsToken);
        // Builds repeated name parameters. For example, ["a b", "c"] becomes "?name=a+b&name=c",
        // because WebUtility.UrlEncode turns a space into "+". An empty list gives "?name=" with
        // an empty value.
        return Request<DeviceScriptFilesContract, object>(
            $"GET:{UriDeviceScriptsDownload}?name=" + string.Join("&name=", scriptsToDownload.Select(WebUtility.UrlEncode)),
            null, header).Data;
    }

    public void UploadLogs(ClaimsToken claimsToken, string filePath, string id, string controllerHostname)
    {
        Log.Debug("Uploading logs");
        AuthorizationHeader header = CreateAuthorizationHeader(claimsToken);

        string location = string.Format(UriUploadLogs, id, controllerHostname);
        // Calls the fetcher directly rather than Request, so a not-acceptable error here is not
        // turned into ControllerApiVersionIncompatibleException.
        _fetcher.Upload(location, filePath, header);
    }
    
    public void Logout(ClaimsToken claimsToken)
    {
        AuthorizationHeader header = CreateAuthorizationHeader(claimsToken);
        // POSTs with no body and discards the response; only the exceptions thrown by Request
        // signal failure.
        Request<object, object>($"POST:{UriLogout}", null, header);
    }
}
