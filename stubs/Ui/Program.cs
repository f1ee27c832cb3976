// Stand-in for the client's UI: connects to the UI port, calls one JSON-RPC method with the
// arguments given on the command line (each read as JSON when it parses, else as a string), prints
// the result, then the last currentState (and any other notification) received within --wait seconds.
// Usage: dotnet run --project stubs/Ui -- [--port 39123] [--wait 3] <method> [arguments...]
using System.Net.Sockets;
using System.Text.Json;
using StreamJsonRpc;

var port = 39123;
var wait = 3.0;
var rest = new List<string>(args);
while (rest.Count > 1 && rest[0] is "--port" or "--wait")
{
    if (rest[0] == "--port") port = int.Parse(rest[1]); else wait = double.Parse(rest[1]);
    rest.RemoveRange(0, 2);
}

if (rest.Count == 0)
{
    Console.Error.WriteLine("Usage: [--port n] [--wait seconds] <method> [arguments...]");
    return 2;
}

var print = new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
JsonElement? lastState = null;
using var client = new TcpClient();
try
{
    await client.ConnectAsync("127.0.0.1", port);
}
catch (SocketException e)
{
    Console.Error.WriteLine($"No client on 127.0.0.1:{port}: {e.Message}");
    return 1;
}

var stream = client.GetStream();
using var rpc = new JsonRpc(new HeaderDelimitedMessageHandler(stream, stream, new SystemTextJsonFormatter()));
rpc.AddLocalRpcMethod("currentState", (JsonElement state) => { lastState = state; });
rpc.AddLocalRpcMethod("ping", () => true);
foreach (var name in new[] { "samlLink", "weblink", "storedSettings" })
{
    rpc.AddLocalRpcMethod(name, (JsonElement value) => Console.WriteLine($"{name}: {JsonSerializer.Serialize(value, print)}"));
}

rpc.StartListening();
var arguments = rest.Skip(1).Select(a => (object?)(TryJson(a) ?? (object)a)).ToArray();
try
{
    var result = await rpc.InvokeAsync<JsonElement?>(rest[0], arguments);
    Console.WriteLine($"result: {(result is null ? "null" : JsonSerializer.Serialize(result, print))}");
}
catch (RemoteInvocationException e)
{
    Console.WriteLine($"error {e.ErrorCode}: {e.Message}");
}
catch (RemoteMethodNotFoundException e)
{
    Console.WriteLine($"error {(int)e.ErrorCode}: {e.Message}");
}
catch (ConnectionLostException)
{
    Console.WriteLine("connection closed by the client");
    return 0;
}

await Task.WhenAny(Task.Delay(TimeSpan.FromSeconds(wait)), rpc.Completion);
Console.WriteLine($"currentState: {(lastState is null ? "none" : JsonSerializer.Serialize(lastState, print))}");
return 0;

static JsonElement? TryJson(string text)
{
    try { return JsonSerializer.Deserialize<JsonElement>(text); }
    catch (JsonException) { return null; }
}
