namespace Shared.Client.Logic.Components.MacroHooks;

public class MacroHook
{
}
