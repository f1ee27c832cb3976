using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.Logic;

public class LogPackageHandler
{
    public event Func<string, AppShortcutStore> OnSaveLogs;

    public string SaveLogs() => throw new NotImplementedException();
}
