namespace Shared.Client.App.Interfaces;

public interface IPlatformTools
{

}
