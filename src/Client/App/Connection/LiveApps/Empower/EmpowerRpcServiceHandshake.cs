using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower;

/// <summary>
/// Base of the UI's JSON-RPC target: what every UI connection is served from.
/// </summary>
public class EmpowerRpcServiceHandshake(StatusProvider statusProvider)
{
    public StatusProvider StatusProvider { get; } = statusProvider;
}
