/*
 * Headless platform tools: ClearCookies does nothing, and ShouldIBeRunning stays true until Pause
 * is set to true.
 */
using JetBrains.Annotations;

namespace Shared.Client.App.Interfaces;

[PublicAPI]
public class AlwaysOnHeadlessPlatformTools : IPlatformTools
{
    public void ClearCookies()
    {
    }

    public bool ShouldIBeRunning => !Pause;

    public bool Pause { get; set; }
}
