using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Service.Headless;

public class ServiceUiHandler : System.IDisposable
{
    public ServiceUiHandler(StatusProvider statusProvider, IConfiguratorManager configuratorManager, IPlatformTools platformTools) { }

    public void Dispose() => throw new NotImplementedException();
}
