namespace Shared.Client.Logic.Components.Setup;

public class Setup
{

}
