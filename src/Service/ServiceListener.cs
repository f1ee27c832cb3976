using Shared.Service.Headless;
using Shared.Service.Interfaces;

namespace Shared.Service;

public class ServiceListener : System.IDisposable
{
    public ServiceListener(IServiceServerCommunicationFactory communicationServerFactory, HeadlessConnectionFactory connectionFactory, string workingDirectory) { }

    public void Start() => throw new NotImplementedException();

    public void Dispose() => throw new NotImplementedException();
}
