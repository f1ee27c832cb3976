namespace Shared.Client.Logic.Types;

public class ConfiguringCollectiveIdentifier
{

}
