/*
 * Platform tools that do nothing. ClearCookies is empty but virtual so subclasses can override it,
 * ShouldIBeRunning is always true, and values written to Pause are discarded.
 */
using JetBrains.Annotations;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.App.Interfaces;

[PublicAPI]
public class NullPlatformTools : IPlatformTools
{
    public virtual void ClearCookies()
    {
    }

    public bool ShouldIBeRunning => true;

    public bool Pause
    {
        set { }
    }
}
