using StreamJsonRpc;
using StreamJsonRpc.Protocol;

namespace Shared.Client.Service;

/// <summary>
/// The UI's JSON-RPC connection: a RemoteInvocationException thrown by a UI method (such as the web
/// gate's "Not allowed", -10) reaches the UI with its own error code instead of -32000.
/// </summary>
public sealed class UiJsonRpc(IJsonRpcMessageHandler handler) : JsonRpc(handler)
{
    protected override JsonRpcError.ErrorDetail CreateErrorDetails(JsonRpcRequest request, Exception exception) =>
        exception is RemoteInvocationException e
            ? new JsonRpcError.ErrorDetail { Code = (JsonRpcErrorCode)e.ErrorCode, Message = e.Message }
            : base.CreateErrorDetails(request, exception);
}
