namespace Shared.Client.Logic;

public class BusinessLogic : System.IDisposable
{
    public Task WaitForReady() => throw new NotImplementedException();

    public Task StartAsync() => throw new NotImplementedException();

    public void Shutdown() => throw new NotImplementedException();

    public void Dispose() => throw new NotImplementedException();
}
