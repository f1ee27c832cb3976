/*
 * Settings store contract: read-only ScriptsPath and IsService, settable profile values and flags,
 * and Wipe; the five flags share names with SettingsView's bool properties.
 */
using System.Collections.Generic;

namespace Shared.Client.App.Interfaces;

public interface ISettingsManager
{
    string ScriptsPath { get; }

    string Profile { get; set; }

    IReadOnlyList<string> ProfilesControlledByAdminCollectives { get; set; }

    bool IsService { get; }

    bool AutoStart { get; set; }

    bool AutoSaml { get; set; }

    bool KeepCredentials { get; set; }

    bool PinCaching { get; set; }

    bool NoIntroMessage { get; set; }

    void Wipe();
}
