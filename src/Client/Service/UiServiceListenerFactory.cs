using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Service;

/// <summary>
/// Makes the UI listener of desktop mode on 127.0.0.1:port; isWeb gates the calls the web client may
/// not make.
/// </summary>
public class UiServiceListenerFactory(int port, StatusProvider statusProvider, EmpowerIncomingContractLogic incomingContractLogic, bool isWeb)
    : IServiceListenerFactory
{
    public IServiceListener CreateServiceListener() => new UiServiceListener(port, statusProvider, incomingContractLogic, isWeb);
}
