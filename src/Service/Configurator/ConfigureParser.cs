using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Setup;

namespace Shared.Service.Configurator;

public class ConfigureParser
{
    public ConfigureParser(IConfiguratorManager configuratorManager, Setup setup) { }
}
