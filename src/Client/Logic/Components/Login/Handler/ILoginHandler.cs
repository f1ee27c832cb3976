namespace Shared.Client.Logic.Components.Login.Handler;

public interface ILoginHandler
{

}
