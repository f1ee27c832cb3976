using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower;

public class EmpowerRpcServiceHandshake
{
    public EmpowerRpcServiceHandshake(StatusProvider statusProvider) { }

    public StatusProvider StatusProvider { get; }
}
