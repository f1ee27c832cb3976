// Stand-in gateway of every site: TLS on a loopback port with a server certificate issued by the controller stand-in's
// CA; it asks for the client's VPN certificate (which must chain to the same CA), sends READY and a PING after the
// handshake, and answers the control channel JSON-RPC (login, updateTokens, unreachableSites) by checking that the
// claims and entitlement tokens were issued by the controller stand-in (its signature, not expired, same user).
// A site may require a remedy (settings) before a login is accepted. It logs every login with the user, the site and
// the device claims it received; it forwards no traffic. With "askForLogs" it asks the client after each login to
// upload its logs to the controller (uploadLogs).
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Servers.Settings;
using Shared.Client.Logic.Components.ControlChannel.Types;

namespace Servers;

public sealed class GatewayServer : IDisposable
{
    private const byte ControlType = 250;
    private const byte Ready = 0;
    private const byte Ping = 2;
    private const byte Pong = 3;
    private const byte JsonRpc = 7;
    private const byte Uncompressed = 0;
    private const byte Zlib = 2;

    private readonly X509Certificate2 _ca;
    private readonly X509Certificate2 _serverCertificate;
    private readonly JwtIssuer _jwt;
    private readonly GatewaySettings _settings;
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stop = new();
    private readonly ConcurrentDictionary<TcpClient, byte> _connections = new();
    private int _pongs;

    /// <summary>
    /// Listens on 127.0.0.1 at the settings' port; port 0 picks a free one and writes it back to the settings (the
    /// controller puts it in the entitlement tokens).
    /// </summary>
    public GatewayServer(CertificateAuthority ca, JwtIssuer jwt, GatewaySettings settings)
    {
        _ca = X509Certificate2.CreateFromPem(ca.CertificatePem);
        _serverCertificate = ca.IssueServerCertificate("127.0.0.1");
        _jwt = jwt;
        _settings = settings;
        _listener = new TcpListener(IPAddress.Loopback, settings.Port);
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>
    /// The tunnels open now.
    /// </summary>
    public int TunnelCount => _connections.Count;

    /// <summary>
    /// The PONGs the clients answered to this gateway's PINGs.
    /// </summary>
    public int PongCount => _pongs;

    /// <summary>
    /// Raised for each accepted login: site name and user.
    /// </summary>
    public event Action<string, string> OnLogin;

    public void Start()
    {
        _listener.Start();
        _settings.Port = Port;
        _ = Task.Run(AcceptAsync);
    }

    /// <summary>
    /// Stops listening and closes every tunnel.
    /// </summary>
    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
        foreach (var connection in _connections.Keys)
        {
            connection.Dispose();
        }
    }

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(_stop.Token);
            }
            catch (Exception e) when (e is OperationCanceledException or SocketException or ObjectDisposedException)
            {
                return;
            }

            _connections[client] = 0;
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        var peer = client.Client.RemoteEndPoint?.ToString();
        try
        {
            await using var tls = new SslStream(client.GetStream(), false);
            await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                ServerCertificate = _serverCertificate,
                ClientCertificateRequired = true,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                RemoteCertificateValidationCallback = (_, certificate, _, _) => ChainsToCa(certificate as X509Certificate2)
            }, _stop.Token);

            var tunnel = new Tunnel(tls, tls.RemoteCertificate?.Subject ?? "?");
            Log($"tunnel from {peer} for '{tunnel.ClientSubject}' open");
            await tunnel.WriteAsync(Packet(Ready, []));
            await tunnel.WriteAsync(Packet(Ping, [1, 2, 3, 4]));
            await ReadAsync(tunnel);
        }
        catch (Exception e) when (e is IOException or AuthenticationException or OperationCanceledException or ObjectDisposedException or SocketException)
        {
            Log($"tunnel from {peer} ended: {e.Message}");
        }
        finally
        {
            _connections.TryRemove(client, out _);
            client.Dispose();
        }
    }

    private async Task ReadAsync(Tunnel tunnel)
    {
        var header = new byte[4];
        while (true)
        {
            await tunnel.Stream.ReadExactlyAsync(header, _stop.Token);
            var body = new byte[header[2] << 8 | header[3]];
            await tunnel.Stream.ReadExactlyAsync(body, _stop.Token);
            if (header[0] != ControlType)
            {
                continue;
            }

            switch (header[1])
            {
                case Pong:
                    Interlocked.Increment(ref _pongs);
                    Log($"PONG from '{tunnel.ClientSubject}'");
                    break;
                case JsonRpc when body.Length > 1:
                    var json = body[0] == Zlib ? Inflate(body.AsSpan(1)) : Encoding.UTF8.GetString(body, 1, body.Length - 1);
                    var message = JsonNode.Parse(json) as JsonObject;
                    if (message?["method"] == null)
                    {
                        Log($"answer from '{tunnel.User}': {json}");
                        break;
                    }

                    var answer = Answer(tunnel, message);
                    if (answer != null)
                    {
                        await tunnel.WriteAsync(JsonRpcPacket(answer.ToJsonString()));
                    }

                    if (_settings.AskForLogs && message["method"]?.ToString() == ControlChannelProtocol.Login && answer?["result"] != null)
                    {
                        var uploadId = $"{tunnel.User}-{DateTime.UtcNow:yyyyMMddHHmmss}";
                        Log($"asking '{tunnel.User}' for its logs as '{uploadId}'");
                        await tunnel.WriteAsync(JsonRpcPacket(new JsonObject
                        {
                            ["jsonrpc"] = "2.0", ["id"] = "logs", ["method"] = ControlChannelProtocol.UploadLogs,
                            ["params"] = new JsonObject { [ControlChannelProtocol.UploadId] = uploadId }
                        }.ToJsonString()));
                    }

                    break;
            }
        }
    }

    private JsonObject Answer(Tunnel tunnel, JsonObject request)
    {
        var method = request?["method"]?.ToString();
        var id = request?["id"]?.DeepClone();
        var parameters = request?["params"] as JsonObject ?? new JsonObject();
        JsonObject error;
        switch (method)
        {
            case ControlChannelProtocol.Login:
                error = CheckTokens(tunnel, parameters, login: true);
                break;
            case ControlChannelProtocol.UpdateTokens:
                error = tunnel.User == null
                    ? Error(ControlChannelProtocol.SessionNotFound, "No session on this tunnel: log in first.", null)
                    : CheckTokens(tunnel, parameters, login: false);
                break;
            case ControlChannelProtocol.UnreachableSites:
                Log($"'{tunnel.User}' reports unreachable sites {parameters[ControlChannelProtocol.Sites]?.ToJsonString()}");
                error = null;
                break;
            default:
                error = Error(ControlChannelProtocol.MethodNotFound, $"Method '{method}' not found.", null);
                break;
        }

        if (id == null)
        {
            return null;
        }

        var answer = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id };
        if (error != null)
        {
            Log($"'{method}' refused: {error["message"]}");
            answer["error"] = error;
        }
        else
        {
            answer["result"] = true;
        }

        return answer;
    }

    /// <summary>
    /// A login needs both tokens; an update checks those it carries. Device claims are only logged (untrusted).
    /// </summary>
    private JsonObject CheckTokens(Tunnel tunnel, JsonObject parameters, bool login)
    {
        var claimsToken = parameters[ControlChannelProtocol.ClaimsToken]?.ToString();
        var entitlementToken = parameters[ControlChannelProtocol.EntitlementToken]?.ToString();
        JsonObject claims = null;
        JsonObject entitlement = null;
        if (login || claimsToken != null)
        {
            var problem = Verify(claimsToken, out claims, out var tokenId);
            if (problem == TokenProblem.Invalid)
            {
                return Error(ControlChannelProtocol.ClaimsTokenInvalid, "The claims token was not issued by the controller.", tokenId);
            }

            if (problem == TokenProblem.Expired)
            {
                return Error(ControlChannelProtocol.NewClaimsTokenRequired, "The claims token has expired.", tokenId);
            }
        }

        if (login || entitlementToken != null)
        {
            var problem = Verify(entitlementToken, out entitlement, out var tokenId);
            if (problem == TokenProblem.Invalid)
            {
                return Error(ControlChannelProtocol.Rejected, "The entitlement token was not issued by the controller.", tokenId);
            }

            if (problem == TokenProblem.Expired)
            {
                return Error(ControlChannelProtocol.NewEntitlementTokenRequired, "The entitlement token has expired.", tokenId);
            }
        }

        var entitlementUser = entitlement?["sub"]?.ToString();
        var user = claims?["sub"]?.ToString() ?? tunnel.User;
        if (entitlementUser != null && entitlementUser != user)
        {
            return Error(ControlChannelProtocol.Rejected, $"The entitlement token belongs to '{entitlementUser}', not '{user}'.", null);
        }

        var site = entitlement?["site"]?["name"]?.ToString() ?? tunnel.Site;
        if (login && _settings.Remedies.TryGetValue(site ?? "", out var remedy) && !Remedied(remedy, claims, parameters))
        {
            Log($"login of '{user}' to site '{site}' needs the remedy {remedy.ToJsonString()}");
            var error = Error(ControlChannelProtocol.RemedyRequired, "A remedy is required.", null);
            error["data"] = new JsonObject { [ControlChannelProtocol.Remedy] = remedy.DeepClone() };
            return error;
        }

        var deviceClaims = ReadDeviceClaims(parameters[ControlChannelProtocol.UntrustedClaimsToken]?.ToString());
        tunnel.User = user;
        tunnel.Site = site;
        Log(login
            ? $"Gateway: login of '{user}' to site '{site}' accepted (claims token {claims?["jti"]}, entitlement token {entitlement?["jti"]}, device claims {deviceClaims})"
            : $"Gateway: tokens of '{user}' for site '{site}' updated (claims token {claims?["jti"]}, entitlement token {entitlement?["jti"]}, device claims {deviceClaims})");
        if (login)
        {
            OnLogin?.Invoke(site, user);
        }

        return null;
    }

    /// <summary>
    /// A reason comes with the login; the other remedies earn a claim suffix in the claims token.
    /// </summary>
    private static bool Remedied(JsonObject remedy, JsonObject claims, JsonObject parameters)
    {
        var suffix = remedy["claimSuffix"]?.ToString() ?? "";
        if (remedy["type"]?.ToString() == "Reason")
        {
            var reason = parameters[ControlChannelProtocol.RemedyAnswers]?["reasons"]?[suffix]?.ToString();
            Log(string.IsNullOrEmpty(reason) ? "no reason given" : $"reason given: '{reason}'");
            return !string.IsNullOrEmpty(reason);
        }

        return claims?["remedies"] is JsonArray remedies && remedies.Any(claim => claim?.ToString() == suffix);
    }

    private enum TokenProblem
    {
        None,
        Invalid,
        Expired
    }

    /// <summary>
    /// A token the controller issued and that has not expired gives its payload. A token whose payload says it has
    /// expired is Expired (the client then renews it at the controller); anything else is Invalid.
    /// </summary>
    private TokenProblem Verify(string jwt, out JsonObject payload, out string tokenId)
    {
        payload = ReadPayload(jwt);
        tokenId = payload?["jti"]?.ToString();
        if (payload != null && _jwt.Verify(jwt) != null)
        {
            return TokenProblem.None;
        }

        var expires = payload?["exp"] is JsonValue exp && exp.TryGetValue(out long seconds) ? seconds : long.MaxValue;
        return DateTimeOffset.UtcNow.ToUnixTimeSeconds() >= expires ? TokenProblem.Expired : TokenProblem.Invalid;
    }

    private static JsonObject ReadPayload(string jwt)
    {
        var parts = jwt?.Split('.');
        if (parts is not { Length: 3 })
        {
            return null;
        }

        try
        {
            return JsonNode.Parse(Base64Url.DecodeFromChars(parts[1])) as JsonObject;
        }
        catch (Exception e) when (e is FormatException or JsonException)
        {
            return null;
        }
    }

    private static string ReadDeviceClaims(string untrustedClaimsToken)
    {
        var parts = untrustedClaimsToken?.Split('.');
        if (parts is not { Length: >= 2 })
        {
            return "none";
        }

        try
        {
            return Encoding.UTF8.GetString(Base64Url.DecodeFromChars(parts[1]));
        }
        catch (FormatException)
        {
            return "unreadable";
        }
    }

    private static JsonObject Error(int code, string message, string tokenId)
    {
        var error = new JsonObject { ["code"] = code, ["message"] = message };
        if (tokenId != null)
        {
            error["data"] = new JsonObject { [ControlChannelProtocol.TokenId] = tokenId };
        }

        return error;
    }

    private bool ChainsToCa(X509Certificate2 certificate)
    {
        if (certificate == null)
        {
            return false;
        }

        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(_ca);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        var trusted = chain.Build(certificate);
        if (!trusted)
        {
            Log($"client certificate '{certificate.Subject}' refused: not issued by the CA");
        }

        return trusted;
    }

    private static void Log(string message) => Console.WriteLine($"[gateway] {message}");

    private static byte[] Packet(byte subtype, byte[] payload)
    {
        return [ControlType, subtype, (byte)(payload.Length >> 8), (byte)payload.Length, .. payload];
    }

    /// <summary>
    /// A JSON-RPC packet: compression byte then the message, deflated (zlib) when over 100 bytes, as the client sends.
    /// </summary>
    private static byte[] JsonRpcPacket(string json)
    {
        var data = Encoding.UTF8.GetBytes(json);
        if (data.Length <= 100)
        {
            return Packet(JsonRpc, [Uncompressed, .. data]);
        }

        var packed = new MemoryStream();
        using (var zlib = new ZLibStream(packed, CompressionLevel.Optimal, leaveOpen: true))
        {
            zlib.Write(data);
        }

        return Packet(JsonRpc, [Zlib, .. packed.ToArray()]);
    }

    private static string Inflate(ReadOnlySpan<byte> data)
    {
        using var zlib = new ZLibStream(new MemoryStream(data.ToArray()), CompressionMode.Decompress);
        using var reader = new StreamReader(zlib, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    private sealed class Tunnel(SslStream stream, string clientSubject)
    {
        private readonly SemaphoreSlim _write = new(1, 1);

        public SslStream Stream { get; } = stream;

        public string ClientSubject { get; } = clientSubject;

        public string User { get; set; }

        public string Site { get; set; }

        public async Task WriteAsync(byte[] packet)
        {
            await _write.WaitAsync();
            try
            {
                await Stream.WriteAsync(packet);
                await Stream.FlushAsync();
            }
            finally
            {
                _write.Release();
            }
        }
    }
}
