namespace Shared.Client.Logic.Components.ClientApps.Types;

public class AppShortcutStore
{

}
