/*
 * Sends login and token-update requests to one gateway and turns the gateway's answers into
 * completed or failed request handlers. Each request gets a process-wide id and waits in _pending,
 * with the token id it carried, until HandleMessage finds its answer or Dispose fails it. Both
 * request kinds share TokenParameters, which adds the tokens and any remedy answers. A remedy
 * demanded in an error goes back to the remedy consumer. Incoming messages that carry a method are
 * the gateway's own requests, which are answered through Answer.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;
using ApiVersionIncompatibleException = Shared.Client.Logic.Exceptions.ApiVersionIncompatibleException;
using OperationFailedException = Shared.Base.Exceptions.OperationFailedException;

namespace Shared.Client.Logic.Components.ControlChannel;

/// <summary>
/// The JSON-RPC 2.0 client of one gateway's control channel. Requests go out as text messages; answers are matched by
/// id and error answers become the exceptions GatewayLogic handles.
/// </summary>
public class ControlChannelClient : IControlChannelClient
{
    /// <summary>
    /// Static, so ids are unique across every channel in the process; Interlocked.Increment makes
    /// the first id 1.
    /// </summary>
    private static long _nextId;

    private readonly ITextMessageCommunication _communication;
    private readonly int _apiVersion;
    private readonly string _siteId;
    private readonly string _gatewayName;
    private readonly string _debugName;
    private readonly IRemedyConsumer _remedyConsumer;
    private readonly ClientAppSource _clientAppSource;
    /// <summary>
    /// Only passed to each handler as an absolute UTC deadline.
    /// </summary>
    private readonly TimeSpan _requestTimeout;
    private readonly Action<string> _uploadLogs;
    /// <summary>
    /// Locked on itself because SendRequest, HandleMessage and Dispose all change it.
    /// </summary>
    private readonly Dictionary<long, (ControlChannelRequestHandler handler, string tokenId)> _pending = new();
    private bool _disposed;

    public ControlChannelClient(ITextMessageCommunication communication, int apiVersion, string siteId, string gatewayName,
        string debugName, IRemedyConsumer remedyConsumer, ClientAppSource clientAppSource, TimeSpan? requestTimeout = null,
        Action<string> uploadLogs = null)
    {
        _communication = communication;
        _apiVersion = apiVersion;
        _siteId = siteId;
        _gatewayName = gatewayName;
        _debugName = debugName;
        _remedyConsumer = remedyConsumer;
        _clientAppSource = clientAppSource;
        _requestTimeout = requestTimeout ?? TimeSpan.FromSeconds(30);
        _uploadLogs = uploadLogs;
        // Subscribed for the client's lifetime and removed again in Dispose.
        _communication.OnMessageReceived += HandleMessage;
    }

    /// <summary>
    /// Disposed or closed wins over open; a communication that is neither open nor closed counts as
    /// connecting.
    /// </summary>
    public Connection Connection => _disposed || _communication.IsClosed
        ? Connection.Disconnected
        : _communication.IsOpen ? Connection.Connected : Connection.Connecting;

    public IControlChannelRequestHandler BeginLogin(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken, EntitlementToken entitlementToken)
    {
        // Login adds the API version and, when known, the client app as "name version" to the same
        // token parameters an update sends.
        var parameters = TokenParameters(claimsToken, deviceClaimsToken, entitlementToken);
        parameters[ControlChannelProtocol.ApiVersion] = _apiVersion;
        if (_clientAppSource != null)
        {
            parameters[ControlChannelProtocol.ClientApp] = _clientAppSource.ToString();
        }

        // The claims token id is kept with the request so an error answer without its own token id
        // can still name it; it is null without a claims token.
        return SendRequest(ControlChannelProtocol.Login, parameters, claimsToken?.Info?.TokenId);
    }

    public IControlChannelRequestHandler BeginUpdateTokens(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken, EntitlementToken entitlementToken)
    {
        // An update names the claims token first and otherwise the entitlement token.
        var tokenId = claimsToken?.Info?.TokenId ?? (entitlementToken != null ? entitlementToken.TokenInfo.TokenId : null);
        return SendRequest(ControlChannelProtocol.UpdateTokens, TokenParameters(claimsToken, deviceClaimsToken, entitlementToken), tokenId);
    }

    /// <summary>
    /// A notification: the gateway does not answer it.
    /// </summary>
    public void BeginSendUnreachableSites(IEnumerable<string> siteNames)
    {
        // No "id" member, so per JSON-RPC the gateway sends no answer and nothing is parked in
        // _pending.
        var message = new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["method"] = ControlChannelProtocol.UnreachableSites,
            ["params"] = new JsonObject { [ControlChannelProtocol.Sites] = new JsonArray(siteNames.Select(s => (JsonNode)s).ToArray()) }
        };
        // Sent without the connection check SendRequest makes; a refused send throws IOException.
        if (!_communication.Send(message.ToJsonString()))
        {
            throw new IOException($"Could not send the unreachable sites to '{_gatewayName}'.");
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Unsubscribed before the communication is disposed, so no later answer can reach a
        // handler that is about to be failed.
        _communication.OnMessageReceived -= HandleMessage;
        _communication.Dispose();
        List<ControlChannelRequestHandler> pending;
        lock (_pending)
        {
            // Copied and cleared under the lock, then failed outside it, so the handlers'
            // continuations never run while _pending is locked.
            pending = _pending.Values.Select(p => p.handler).ToList();
            _pending.Clear();
        }

        foreach (var handler in pending)
        {
            handler.Fail(new IOException("The control channel was closed."));
        }
    }

    private JsonObject TokenParameters(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken, EntitlementToken entitlementToken)
    {
        var parameters = new JsonObject();
        // Only tokens that are present become parameters; a missing token leaves its key out
        // rather than sending null.
        if (claimsToken != null)
        {
            parameters[ControlChannelProtocol.ClaimsToken] = claimsToken.Token;
        }

        if (entitlementToken != null)
        {
            parameters[ControlChannelProtocol.EntitlementToken] = entitlementToken.Token;
        }

        if (deviceClaimsToken != null)
        {
            parameters[ControlChannelProtocol.UntrustedClaimsToken] = TokenParser.CreateDeviceClaimsToken(deviceClaimsToken);
        }

        // Remedy answers for this site and gateway go with every login and update while the
        // consumer returns any.
        if (_remedyConsumer?.GetRemedyAnswers(_siteId, _gatewayName) is { } answers)
        {
            parameters[ControlChannelProtocol.RemedyAnswers] = answers;
        }

        return parameters;
    }

    private ControlChannelRequestHandler SendRequest(string method, JsonObject parameters, string tokenId)
    {
        // Checked before an id is taken, so a refused request uses no id.
        if (Connection != Connection.Connected)
        {
            throw new IOException($"The control channel to '{_gatewayName}' is not connected.");
        }

        var id = Interlocked.Increment(ref _nextId);
        var handler = new ControlChannelRequestHandler(id, method, DateTime.UtcNow + _requestTimeout);
        lock (_pending)
        {
            // Parked before sending, so an answer that arrives at once still finds its handler.
            _pending[id] = (handler, tokenId);
        }

        var request = new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = id,
            ["method"] = method,
            ["params"] = parameters
        };
        Log.Debug(_debugName.CreateCallerLog($"Sending '{method}' ({id}) to '{_gatewayName}'."));
        // A refused send takes the entry back out and throws, and the caller never receives the
        // handler.
        if (!_communication.Send(request.ToJsonString()))
        {
            lock (_pending)
            {
                _pending.Remove(id);
            }

            throw new IOException($"Could not send '{method}' to '{_gatewayName}'.");
        }

        return handler;
    }

    private void HandleMessage(string text)
    {
        JsonObject message;
        try
        {
            // JsonNode.Parse throws JsonException on bad JSON; valid JSON that is not an object,
            // such as an array or a number, becomes null and is dropped.
            message = JsonNode.Parse(text) as JsonObject;
        }
        catch (JsonException e)
        {
            Log.Warn(_debugName.CreateCallerLog($"Unreadable control channel message: {e.Message}"));
            return;
        }

        if (message == null)
        {
            return;
        }

        // Any message with a method is handled as a gateway request, even one that also carries an
        // id.
        if (message.ContainsKey("method"))
        {
            HandleGatewayRequest(message);
            return;
        }

        // Only numeric ids that fit a long can match; a message with a string id or none is
        // dropped.
        if (message["id"] is not JsonValue idValue || !idValue.TryGetValue(out long id))
        {
            return;
        }

        (ControlChannelRequestHandler handler, string tokenId) pending;
        lock (_pending)
        {
            // Taking the entry out under the lock completes each handler once; a duplicate or
            // unknown answer is dropped.
            if (!_pending.Remove(id, out pending))
            {
                // An answer to another channel of the same site.
                return;
            }
        }

        // An error member decides the outcome even when a result is also present.
        if (message["error"] is JsonObject error)
        {
            HandleError(pending.handler, pending.tokenId, error);
            return;
        }

        var result = message["result"];
        // No result means accepted; a bare boolean is taken as it is; an object with a boolean
        // "success" uses that value; anything else counts as accepted. For example, {"success":
        // false} is rejected and {"success": "no"} is accepted.
        var accepted = result switch
        {
            null => true,
            JsonValue value when value.TryGetValue(out bool b) => b,
            JsonObject o when o["success"] is JsonValue s && s.TryGetValue(out bool b) => b,
            _ => true
        };
        Log.Debug(_debugName.CreateCallerLog($"'{pending.handler.Method}' ({id}) {(accepted ? "accepted" : "rejected")} by '{_gatewayName}'."));
        pending.handler.Complete(accepted);
    }

    private void HandleError(ControlChannelRequestHandler handler, string sentTokenId, JsonObject error)
    {
        // A missing or non-integer code becomes 0, and the text falls back to "error" with that
        // code.
        var code = error["code"] is JsonValue c && c.TryGetValue(out int number) ? number : 0;
        var text = error["message"]?.ToString() ?? $"error {code}";
        var data = error["data"] as JsonObject;
        // A token id in the error's data takes precedence over the one sent with the request.
        var tokenId = data?[ControlChannelProtocol.TokenId] is JsonValue t && t.TryGetValue(out string s) ? s : sentTokenId;
        Log.Info(_debugName.CreateCallerLog($"'{handler.Method}' ({handler.Id}) answered by '{_gatewayName}' with error {code}: {text}"));

        // Token, session, device-claims, API-version and operation errors fail the handler with a
        // typed exception, while a remedy demand or an unknown code completes it as rejected.
        switch (code)
        {
            case ControlChannelProtocol.ClaimsTokenInvalid:
                handler.Fail(new ClaimsTokenInvalidException(text, tokenId));
                break;
            case ControlChannelProtocol.NewClaimsTokenRequired:
                handler.Fail(new NewClaimsTokenRequiredException(text, tokenId));
                break;
            case ControlChannelProtocol.NewEntitlementTokenRequired:
                handler.Fail(new NewEntitlementTokenRequiredException(text, tokenId));
                break;
            case ControlChannelProtocol.SessionNotFound:
                handler.Fail(new SessionNotFoundException(text));
                break;
            case ControlChannelProtocol.InvalidDeviceClaims:
                handler.Fail(new InvalidDeviceClaimsException(text));
                break;
            case ControlChannelProtocol.ApiVersionIncompatible:
                handler.Fail(new ApiVersionIncompatibleException(text, null));
                break;
            case ControlChannelProtocol.OperationFailed:
                handler.Fail(new OperationFailedException(text));
                break;
            case ControlChannelProtocol.RemedyRequired:
                if (data?[ControlChannelProtocol.Remedy] is JsonNode remedy)
                {
                    // Cloned because a JsonNode can have only one parent, and this one still
                    // belongs to the incoming message.
                    _remedyConsumer?.ConsumeRemedy(_siteId, _gatewayName, remedy.DeepClone());
                }

                handler.Complete(false);
                break;
            default:
                handler.Complete(false);
                break;
        }
    }

    /// <summary>
    /// The client offers the gateway one method, uploadLogs (the logs go to the controller, off this thread);
    /// other requests are answered "method not found", notifications ignored.
    /// </summary>
    private void HandleGatewayRequest(JsonObject message)
    {
        var method = message["method"]?.ToString();
        // Cloned so it can be placed in the answer; a notification has no id and so gets no
        // answer.
        var id = message["id"]?.DeepClone();
        if (method == ControlChannelProtocol.UploadLogs && _uploadLogs != null)
        {
            // Without an upload id in the params, a new GUID names the upload.
            var uploadId = message["params"]?[ControlChannelProtocol.UploadId]?.ToString() ?? Guid.NewGuid().ToString();
            Log.Info(_debugName.CreateCallerLog($"Gateway '{_gatewayName}' asks for the logs ('{uploadId}')."));
            // Run off the message handler so that the upload does not hold up incoming answers;
            // the reply is sent only when the upload ends.
            _ = Task.Run(() =>
            {
                try
                {
                    _uploadLogs(uploadId);
                    Answer(id, null);
                }
                catch (Exception e)
                {
                    Log.Warn(_debugName.CreateCallerLog($"The logs could not be uploaded: {e.Message}"));
                    // The exception's message goes back to the gateway under the OperationFailed
                    // code.
                    Answer(id, new JsonObject { ["code"] = ControlChannelProtocol.OperationFailed, ["message"] = e.Message });
                }
            });
            return;
        }

        Log.Debug(_debugName.CreateCallerLog($"Gateway '{_gatewayName}' called '{method}', which the client does not offer."));
        // Also reached for uploadLogs when the client was made without an uploader.
        Answer(id, new JsonObject { ["code"] = ControlChannelProtocol.MethodNotFound, ["message"] = $"Method '{method}' not found." });
    }

    /// <summary>
    /// Answers a gateway request (not a notification): true, or the error.
    /// </summary>
    private void Answer(JsonNode id, JsonObject error)
    {
        // Nothing is sent for a notification or after Dispose.
        if (id == null || _disposed)
        {
            return;
        }

        var answer = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id };
        // Success is the literal result true; whether Send delivered the answer is not checked.
        answer[error == null ? "result" : "error"] = error ?? (JsonNode)true;
        _communication.Send(answer.ToJsonString());
    }
}
