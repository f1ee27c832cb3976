namespace Shared.Client.App.Interfaces;

public interface IConfiguratorManager
{
    ConfiguredCredentials GetCredentials();
}
