namespace Shared.Client.Logic.Components.Controller;

public class ControllerApi
{
    public bool IsInitialized { get; }

    public void Logout() => throw new NotImplementedException();

    public void CleanUp() => throw new NotImplementedException();
}
