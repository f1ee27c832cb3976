/*
 * Holds the client's user settings in one private Values object. The object is written to
 * settings.json as JSON whenever a setter really changes it. Every setter goes through Change,
 * which compares the serialized object before and after under the lock. A file is written and
 * OnChanged raised only when that comparison differs. Reload and Wipe replace the object whole,
 * and a missing or unreadable file yields defaults.
 */
using System.Collections.Generic;
using System.IO;
using Shared.Client.App.Interfaces;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.App;

/// <summary>
/// ISettingsManager as settings.json in the data folder; every change is written at once.
/// </summary>
public class SettingsManager : ISettingsManager
{
    private readonly object _lock = new();
    private readonly string _path;
    /// <summary>
    /// Replaced whole by Reload and Wipe; the getters read it without taking _lock.
    /// </summary>
    private Values _values;

    public SettingsManager(string dataFolder, bool isService = false)
    {
        Directory.CreateDirectory(dataFolder);
        _path = Path.Combine(dataFolder, "settings.json");
        // Only the path is computed; this class does not create the scripts folder.
        ScriptsPath = Path.Combine(dataFolder, "scripts");
        IsService = isService;
        _values = Load();
    }

    /// <summary>
    /// Raised after a change was written (the web client's UI keeps the settings in the blob).
    /// </summary>
    public event Action OnChanged;

    public string ScriptsPath { get; }

    public bool IsService { get; }

    public string Profile
    {
        get => _values.Profile;
        set => Change(v => v.Profile = value);
    }

    public IReadOnlyList<string> ProfilesControlledByAdminCollectives
    {
        get => _values.ProfilesControlledByAdminCollectives;
        // The list is copied so that later changes to the caller's list do not reach the stored
        // settings; null is stored as an empty list.
        set => Change(v => v.ProfilesControlledByAdminCollectives = value == null ? new() : new List<string>(value));
    }

    public bool AutoStart
    {
        get => _values.AutoStart;
        set => Change(v => v.AutoStart = value);
    }

    public bool AutoSaml
    {
        get => _values.AutoSaml;
        set => Change(v => v.AutoSaml = value);
    }

    public bool KeepCredentials
    {
        get => _values.KeepCredentials;
        set => Change(v => v.KeepCredentials = value);
    }

    public bool PinCaching
    {
        get => _values.PinCaching;
        set => Change(v => v.PinCaching = value);
    }

    public bool NoIntroMessage
    {
        get => _values.NoIntroMessage;
        set => Change(v => v.NoIntroMessage = value);
    }

    public void Wipe()
    {
        lock (_lock)
        {
            _values = new Values();
            // Raises no OnChanged; defaults are back in memory and the file is gone.
            File.Delete(_path);
        }
    }

    /// <summary>
    /// Reads settings.json again (the web client's blob may have restored it).
    /// </summary>
    public void Reload()
    {
        lock (_lock)
        {
            // Raises no OnChanged, since nothing was written.
            _values = Load();
        }
    }

    private Values Load()
    {
        if (!File.Exists(_path))
        {
            return new Values();
        }

        try
        {
            // A file holding JSON null deserializes to null and falls back to defaults.
            return Serializer.ToObject<Values>(File.ReadAllText(_path)) ?? new Values();
        }
        catch (Exception e) when (e is System.Text.Json.JsonException or IOException)
        {
            Log.Error($"Settings '{_path}' cannot be read; using defaults: {e.Message}");
            return new Values();
        }
    }

    private void Change(Action<Values> change)
    {
        lock (_lock)
        {
            // Comparing serialized JSON makes a no-op set silent: setting AutoStart to its current
            // value writes no file and raises no event.
            var before = _values.ToJson();
            change(_values);
            var after = _values.ToJson();
            if (after == before)
            {
                return;
            }

            // The file is overwritten in place, not through a temporary file.
            File.WriteAllText(_path, after);
        }

        OnChanged?.Invoke();
    }

    /// <summary>
    /// The shape of settings.json: defaults are null, an empty list and false for every flag.
    /// </summary>
    private class Values
    {
        public string Profile { get; set; }

        public List<string> ProfilesControlledByAdminCollectives { get; set; } = new();

        public bool AutoStart { get; set; }

        public bool AutoSaml { get; set; }

        public bool KeepCredentials { get; set; }

        public bool PinCaching { get; set; }

        public bool NoIntroMessage { get; set; }
    }
}
