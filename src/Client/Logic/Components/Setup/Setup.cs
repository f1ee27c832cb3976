using System.Collections.Generic;
using System.IO;
using System.Linq;
using Shared.Client.Logic.Components.Profiles;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Setup;

/// <summary>
/// The profiles of the client in the order they were added, kept as their profile URLs in a JSON
/// file (profiles.json in the data folder). Thread-safe: the UI adds and removes while the loop reads.
/// </summary>
public class Setup(string filePath)
{
    private readonly object _lock = new();
    private List<Profile> _profiles = [];

    public string FilePath { get; } = filePath;

    /// <summary>
    /// Raised after the profiles were written (the web client's UI keeps them in the blob).
    /// </summary>
    public event Action OnSaved;

    public IReadOnlyList<Profile> Profiles
    {
        get
        {
            lock (_lock)
            {
                return _profiles.ToList();
            }
        }
    }

    public Profile Find(string profileId)
    {
        lock (_lock)
        {
            return _profiles.FirstOrDefault(p => p.ExtractedId == profileId);
        }
    }

    /// <summary>
    /// Adds the profile, or replaces the one with the same id in its place. Returns the replaced one.
    /// </summary>
    public Profile AddOrReplace(Profile profile)
    {
        lock (_lock)
        {
            var index = _profiles.FindIndex(p => p.ExtractedId == profile.ExtractedId);
            if (index < 0)
            {
                _profiles.Add(profile);
                return null;
            }

            var replaced = _profiles[index];
            _profiles[index] = profile;
            return replaced;
        }
    }

    public bool Remove(string profileId)
    {
        lock (_lock)
        {
            return _profiles.RemoveAll(p => p.ExtractedId == profileId) > 0;
        }
    }

    /// <summary>
    /// Reads the file; a missing file is an empty setup, and entries that no longer parse are dropped
    /// with a warning.
    /// </summary>
    public void Load()
    {
        var profiles = new List<Profile>();
        if (File.Exists(FilePath))
        {
            var stored = Serializer.ToObject<StoredSetup>(File.ReadAllText(FilePath));
            foreach (var url in stored?.ProfileUrls ?? [])
            {
                if (Profile.TryParse(url, out var profile, out var error))
                {
                    profiles.Add(profile);
                }
                else
                {
                    Log.Warn($"Dropping a stored profile: {error}");
                }
            }
        }

        lock (_lock)
        {
            _profiles = profiles;
        }

        Log.Info($"Loaded {profiles.Count} profile(s).");
    }

    public void Save()
    {
        StoredSetup stored;
        lock (_lock)
        {
            stored = new StoredSetup { ProfileUrls = _profiles.Select(p => p.Url).ToList() };
        }

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath))!);
        var temporary = FilePath + ".tmp";
        File.WriteAllText(temporary, stored.ToJson());
        File.Move(temporary, FilePath, true);
        OnSaved?.Invoke();
    }

    private class StoredSetup
    {
        public List<string> ProfileUrls { get; set; } = [];
    }
}
