/*
 * Sends synchronous HTTP requests to one controller base URL through a lazily created HttpClient,
 * which Connect creates, ResetConnection replaces and Dispose drops. Fetch and Upload split a
 * location into method and path, then call Send, which adds the Authorization header, applies a
 * deadline of ten seconds plus extra seconds, reads the whole body and maps non-2xx statuses to
 * exceptions. The TLS callback can only return false, so it records a CertificateInvalidException
 * in a field, and Send rethrows that when the request fails. With a pinned CA, the server chain
 * must end at that exact certificate and the certificate must name the host.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Utility.Json;

namespace Shared.Communication.Rpc.Fetcher.Factory;

/// <summary>
/// REST over HttpClient for one controller. Locations are "METHOD:/path"; bodies are JSON. The server
/// certificate must chain to the pinned CA, unless the fetcher is created without one (only for fetching the CA).
/// Non-2xx answers throw the Http*Exception of their status with the body; network failures throw IOException.
/// </summary>
public class RestFetcher : IRestFetcher
{
    /// <summary>
    /// Used both as the TCP connect timeout and as the base of every request deadline.
    /// </summary>
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(10);

    private readonly Uri _baseUrl;
    private readonly X509Certificate2 _pinnedCa;
    /// <summary>
    /// False only when built without a CA PEM; then any server certificate is accepted.
    /// </summary>
    private readonly bool _pinned;
    private HttpClient _client;
    /// <summary>
    /// Volatile because the TLS callback writes it on another thread, and Send reads it after the
    /// failure.
    /// </summary>
    private volatile CertificateInvalidException _certificateError;

    /// <param name="baseUrl">The controller, e.g. https://host:port/.</param>
    /// <param name="caCertificatePem">The pinned CA; null accepts any server certificate.</param>
    /// <exception cref="CertificateInvalidException">With InvalidCa when the CA cannot be read or is not valid now.</exception>
    public RestFetcher(Uri baseUrl, string caCertificatePem)
    {
        _baseUrl = baseUrl;
        _pinned = caCertificatePem != null;
        if (_pinned)
        {
            // Loaded once here, so an unreadable or out-of-date CA fails construction instead of
            // each request.
            _pinnedCa = LoadCa(caCertificatePem);
        }
    }

    private static X509Certificate2 LoadCa(string caCertificatePem)
    {
        X509Certificate2 ca;
        try
        {
            ca = X509Certificate2.CreateFromPem(caCertificatePem);
        }
        catch (Exception e) when (e is CryptographicException or ArgumentException)
        {
            Log.Warn($"The pinned CA certificate cannot be read: {e.Message}");
            // Both CA failures pass true, the same flag the callback sets for a server certificate
            // from another CA.
            throw new CertificateInvalidException(true);
        }

        // Local time, matching X509Certificate2.NotBefore and NotAfter, which are local times.
        DateTime now = DateTime.Now;
        if (now < ca.NotBefore || now > ca.NotAfter)
        {
            Log.Warn($"The pinned CA certificate is not valid now ({ca.NotBefore:u} - {ca.NotAfter:u}).");
            throw new CertificateInvalidException(true);
        }

        return ca;
    }

    public void Connect()
    {
        // Built on first use; Send calls Connect itself, so callers need not.
        _client ??= CreateClient();
    }

    public void ResetConnection()
    {
        _client?.Dispose();
        // A fresh client drops all pooled connections, so the next request opens a new TLS
        // connection.
        _client = CreateClient();
    }

    public void Dispose()
    {
        _client?.Dispose();
        _client = null;
    }

    private HttpClient CreateClient()
    {
        // Redirects are off, so a 303 reaches Send and becomes HttpSeeOtherException; pooled
        // connections are replaced after five minutes.
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            ConnectTimeout = DefaultTimeout,
            SslOptions = new SslClientAuthenticationOptions { RemoteCertificateValidationCallback = ValidateServerCertificate }
        };
        // The HttpClient timeout is infinite because each Send supplies its own cancellation
        // deadline.
        return new HttpClient(handler) { BaseAddress = _baseUrl, Timeout = Timeout.InfiniteTimeSpan };
    }

    private bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain _, SslPolicyErrors errors)
    {
        if (!_pinned)
        {
            // Without a pin, policy errors such as a host name mismatch are ignored as well.
            return true;
        }

        if (certificate == null)
        {
            _certificateError = new CertificateInvalidException(false);
            return false;
        }

        // The chain trusts only the pinned CA, not the system store, and revocation is not
        // checked.
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(_pinnedCa);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        using var serverCertificate = new X509Certificate2(certificate);
        if (!chain.Build(serverCertificate))
        {
            // Tells a certificate from another CA apart from one that reaches the pinned CA but
            // fails otherwise, for example by having expired.
            bool issuedByOtherCa = !ChainsToPinnedCa(chain);
            Log.Warn($"Controller certificate '{serverCertificate.Subject}' rejected: " +
                     (issuedByOtherCa ? "not issued by the pinned CA." : chain.ChainStatus.Length > 0 ? chain.ChainStatus[0].StatusInformation : "invalid."));
            _certificateError = new CertificateInvalidException(issuedByOtherCa);
            return false;
        }

        // The custom chain build does not check the host name, so the name check comes from the
        // platform's policy errors; its other errors, such as an untrusted root, are replaced by
        // the custom chain.
        if ((errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0)
        {
            Log.Warn($"Controller certificate '{serverCertificate.Subject}' does not name '{_baseUrl.Host}'.");
            _certificateError = new CertificateInvalidException(false);
            return false;
        }

        return true;
    }

    private bool ChainsToPinnedCa(X509Chain chain)
    {
        var elements = chain.ChainElements;
        // Compares the raw bytes of the chain's last element with the pinned CA, so a matching
        // subject alone does not pass.
        return elements.Count > 0 && elements[^1].Certificate.RawDataMemory.Span.SequenceEqual(_pinnedCa.RawDataMemory.Span);
    }

    public TOut Fetch<TOut, TIn>(string location, TIn data, AuthorizationHeader header, int extraTimeout) where TOut : new()
    {
        (HttpMethod method, string path) = ParseLocation(location);
        using var request = new HttpRequestMessage(method, path);
        // A GET never carries a body, even when data is given.
        if (data != null && method != HttpMethod.Get)
        {
            request.Content = new StringContent(data.ToJson(), Encoding.UTF8, "application/json");
        }

        string body = Send(request, header, extraTimeout);
        if (string.IsNullOrWhiteSpace(body))
        {
            // An empty or whitespace answer, for example from a 204, yields new TOut(), which is
            // why TOut needs a parameterless constructor.
            return new TOut();
        }

        try
        {
            return Serializer.ToObject<TOut>(body);
        }
        catch (System.Text.Json.JsonException e)
        {
            throw new FormatException($"Answer to {location} is not the expected JSON: {e.Message}", e);
        }
    }

    /// <summary>
    /// Posts the file as multipart/form-data (field "file"). A location without a method prefix is a POST.
    /// </summary>
    public void Upload(string location, string filePath, AuthorizationHeader header)
    {
        (HttpMethod method, string path) = location.StartsWith('/') ? (HttpMethod.Post, location) : ParseLocation(location);
        using var request = new HttpRequestMessage(method, path);
        using FileStream file = File.OpenRead(filePath);
        var content = new MultipartFormDataContent();
        var fileContent = new StreamContent(file);
        fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        content.Add(fileContent, "file", Path.GetFileName(filePath));
        request.Content = content;
        // Uploads get sixty extra seconds, seventy in all.
        Send(request, header, 60);
    }

    private static (HttpMethod method, string path) ParseLocation(string location)
    {
        int separator = location.IndexOf(':');
        // Rejects both a missing colon (-1) and an empty method (0). For example, "post:/logs"
        // gives POST and "/logs"; only the first colon splits, so later colons stay in the path.
        if (separator <= 0)
        {
            throw new ArgumentException($"Location '{location}' has no method prefix.");
        }

        return (new HttpMethod(location[..separator].ToUpperInvariant()), location[(separator + 1)..]);
    }

    private string Send(HttpRequestMessage request, AuthorizationHeader header, int extraTimeout)
    {
        Connect();
        if (header?.Authorization != null)
        {
            request.Headers.TryAddWithoutValidation("Authorization", header.Authorization);
        }

        // The deadline covers both sending and reading the body. A negative extraTimeout counts as
        // zero, and 5 gives 15 seconds.
        using var cancellation = new CancellationTokenSource(DefaultTimeout + TimeSpan.FromSeconds(Math.Max(0, extraTimeout)));
        HttpResponseMessage response;
        // Cleared first, so an error recorded by an earlier request is not rethrown for this one.
        _certificateError = null;
        try
        {
            response = _client.Send(request, cancellation.Token);
        }
        catch (HttpRequestException e)
        {
            if (_certificateError != null)
            {
                // A rejected certificate surfaces as HttpRequestException; throwing the recorded
                // error lets callers tell it from a network failure.
                throw _certificateError;
            }

            throw new IOException($"Request {request.Method} {request.RequestUri} failed: {e.Message}", e);
        }
        catch (OperationCanceledException e)
        {
            // Hitting the deadline is reported as an IOException timeout.
            throw new IOException($"Request {request.Method} {request.RequestUri} timed out.", e);
        }

        using (response)
        {
            string body;
            try
            {
                // The body is read before the status check, so error exceptions carry the server's
                // text.
                using var reader = new StreamReader(response.Content.ReadAsStream(cancellation.Token));
                body = reader.ReadToEnd();
            }
            catch (Exception e) when (e is HttpRequestException or OperationCanceledException or IOException)
            {
                throw new IOException($"Reading the answer to {request.Method} {request.RequestUri} failed: {e.Message}", e);
            }

            int status = (int)response.StatusCode;
            Log.Debug($"{request.Method} {request.RequestUri} -> {status}");
            if (status is >= 200 and < 300)
            {
                return body;
            }

            if (response.StatusCode == HttpStatusCode.SeeOther && string.IsNullOrEmpty(body))
            {
                // A 303 without a body passes its Location header as the text, or null if there is
                // none.
                body = response.Headers.Location?.ToString();
            }

            // Statuses without their own type, for example 403, 503 or 3xx other than 303, become
            // an HttpException carrying the code.
            throw status switch
            {
                303 => new HttpSeeOtherException(body),
                401 => new HttpUnauthorizedException(body),
                402 => new HttpLicenseException(body),
                404 => new HttpNotFoundException(body),
                405 => new HttpNotAllowedException(body),
                406 => new HttpNotAcceptableException(body),
                412 => new HttpPreconditionFailedException(body),
                500 => new HttpInternalServerError(body),
                _ => new HttpException(status, body)
            };
        }
    }
}
