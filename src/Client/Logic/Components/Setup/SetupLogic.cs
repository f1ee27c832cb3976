using System.Collections.Generic;
using System.IO;
using System.Linq;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Types;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Setup;

/// <summary>
/// Owns the profile list: adds profiles from URLs, selects and removes them and keeps them on disk.
/// Session changes are only queued on the SessionCollection; SessionCollectionLogic applies them on
/// its next pass.
/// </summary>
public class SetupLogic(Setup setup, SessionCollection sessionCollection)
{
    public event Action OnSetupUpdated;

    /// <summary>
    /// Raised for a profile the user removed (not for one replaced by a newer URL).
    /// </summary>
    public event Action<Profile> OnProfileRemoved;

    public IReadOnlyList<Profile> Profiles => setup.Profiles;

    public Profile SelectedProfile => sessionCollection.SelectedProfile;

    public Profile FindProfile(string profileId) => setup.Find(profileId);

    /// <summary>
    /// Loads the stored profiles and queues a session for each.
    /// </summary>
    public Task LoadAsync()
    {
        setup.Load();
        foreach (var profile in setup.Profiles)
        {
            sessionCollection.QueueSessionAddition(profile);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Adds (or updates) the profile of a profile URL and selects it. A URL that does not parse
    /// throws an ErrorMessageException with the reason.
    /// </summary>
    public Profile AddProfileFromUrl(string url)
    {
        if (!Profile.TryParse(url, out var profile, out var error))
        {
            throw new ErrorMessageException(error);
        }

        var existing = setup.Find(profile.ExtractedId);
        if (existing is not null && existing.Url == url)
        {
            Log.Info($"{profile.ToLogString()} is already known; selecting it.");
            sessionCollection.QueueSessionSelection(existing);
            return existing;
        }

        var replaced = setup.AddOrReplace(profile);
        setup.Save();
        if (replaced is not null)
        {
            Log.Info($"{profile.ToLogString()} changed; its session is recreated.");
            sessionCollection.QueueSessionRemoval(replaced);
        }

        Log.Info($"Added {profile.ToLogString()}.");
        sessionCollection.QueueSessionAddition(profile);
        sessionCollection.QueueSessionSelection(profile);
        OnSetupUpdated?.Invoke();
        return profile;
    }

    public Task SetProfileAsync(string profileId)
    {
        var profile = setup.Find(profileId);
        if (profile is null)
        {
            Log.Warn($"No profile with id '{profileId}' to select.");
            return Task.CompletedTask;
        }

        sessionCollection.QueueSessionSelection(profile);
        return Task.CompletedTask;
    }

    public Task RemoveProfileAsync(Profile profile)
    {
        if (!setup.Remove(profile.ExtractedId))
        {
            Log.Warn($"{profile.ToLogString()} is not in the setup.");
            return Task.CompletedTask;
        }

        setup.Save();
        Log.Info($"Removed {profile.ToLogString()}.");
        sessionCollection.QueueSessionRemoval(profile);
        OnProfileRemoved?.Invoke(profile);
        OnSetupUpdated?.Invoke();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Reads the profiles again from disk (they may have been written by another instance) and queues
    /// the sessions of removed and added profiles.
    /// </summary>
    public Task ReloadProfilesForWebAsync()
    {
        var before = setup.Profiles;
        setup.Load();
        var after = setup.Profiles;

        foreach (var removed in before.Where(b => after.All(a => a.Url != b.Url)))
        {
            sessionCollection.QueueSessionRemoval(removed);
        }

        foreach (var added in after.Where(a => before.All(b => b.Url != a.Url)))
        {
            sessionCollection.QueueSessionAddition(added);
        }

        OnSetupUpdated?.Invoke();
        return Task.CompletedTask;
    }

    private string ProfileConfigurationPath => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(setup.FilePath))!, "profile-configuration.json");

    /// <summary>
    /// Keeps a profile configuration a controller pushed (on disk, until applied). True when it adds or changes
    /// profiles and waits for the user to apply it; false when there is nothing to change or it was applied directly.
    /// </summary>
    public bool HandleProfileConfiguration(ProfileSettingsContract profileSettings, ConfiguringCollectiveIdentifier configuringCollectiveIdentifier, bool applyProfilesDirectly)
    {
        if ((profileSettings.ProfileUrls ?? []).All(url => setup.Profiles.Any(profile => profile.Url == url)))
        {
            File.Delete(ProfileConfigurationPath);
            return false;
        }

        Log.Info($"Profile configuration from '{configuringCollectiveIdentifier.Name}' received.");
        File.WriteAllText(ProfileConfigurationPath, profileSettings.ToJson());
        if (!applyProfilesDirectly)
        {
            return true;
        }

        ApplyProfileConfigurationsFromDiskAsync().GetAwaiter().GetResult();
        return false;
    }

    /// <summary>
    /// Adds (or updates) the profiles of the kept configuration, which selects the last one added; a URL that does not
    /// parse is skipped.
    /// </summary>
    public Task ApplyProfileConfigurationsFromDiskAsync()
    {
        if (!File.Exists(ProfileConfigurationPath))
        {
            return Task.CompletedTask;
        }

        var profileSettings = Serializer.ToObject<ProfileSettingsContract>(File.ReadAllText(ProfileConfigurationPath));
        File.Delete(ProfileConfigurationPath);
        foreach (var url in (profileSettings?.ProfileUrls ?? []).Where(url => setup.Profiles.All(profile => profile.Url != url)))
        {
            try
            {
                AddProfileFromUrl(url);
            }
            catch (ErrorMessageException e)
            {
                Log.Warn($"A profile of the configuration is skipped: {e.Message}");
            }
        }

        return Task.CompletedTask;
    }
}
