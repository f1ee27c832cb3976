/*
 * Copies six AppSettings values into get-only properties at construction; CurrentStateView.Create
 * makes a new one for each state it builds, so it reads AppSettings afresh every time.
 */
using Shared.Client.DeviceClaims;

namespace Shared.Client.App.Connection.LiveApps.Empower.View;

public class SettingsView(AppSettings appSettings)
{
    public bool AutoStart { get; } = appSettings.AutoStart;

    public bool AutoSaml { get; } = appSettings.AutoSaml;

    public bool KeepCredentials { get; } = appSettings.KeepCredentials;

    public bool PinCaching { get; } = appSettings.PinCaching;

    public bool NoIntroMessage { get; } = appSettings.NoIntroMessage;

    public ClientType ClientType { get; } = appSettings.ClientType;
}
