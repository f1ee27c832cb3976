namespace Shared.Client.Logic.Components.ClientApps;

public class ClientAppSource
{

}
