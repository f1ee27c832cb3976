using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Profiles;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// The sessions (one per profile), the current one and the queued changes that
/// SessionCollectionLogic applies. Queues may be filled from any thread; the list and the current
/// session are read and changed by the processing loop only (a removal is queued by profile and
/// turned into its session when dequeued).
/// </summary>
public class SessionCollection(Setup.Setup setup, ISettingsManager settingsManager)
{
    private readonly ConcurrentQueue<Profile> _removals = new();
    private readonly ConcurrentQueue<Profile> _additions = new();
    private readonly ConcurrentQueue<Profile> _selections = new();
    private ISessionLogic _currentSessionLogic;

    public List<ISessionLogic> SessionLogics { get; } = [];

    /// <summary>
    /// Setting a different session raises OnSessionChanging with the new one while the old one is
    /// still current.
    /// </summary>
    public ISessionLogic CurrentSessionLogic
    {
        get => _currentSessionLogic;
        set
        {
            if (ReferenceEquals(_currentSessionLogic, value))
            {
                return;
            }

            OnSessionChanging?.Invoke(value);
            _currentSessionLogic = value;
        }
    }

    public IEnumerable<Profile> Profiles => setup.Profiles;

    public Profile SelectedProfile => CurrentSessionLogic?.Profile;

    public event Action<ISessionLogic> OnSessionChanging;

    public event Action OnStartProfileSwitch;

    public bool HasQueuedSessionSelections() => !_selections.IsEmpty;

    /// <summary>
    /// The sessions a selection of the profile chooses from: every session of its group, or its own.
    /// </summary>
    public bool TryGetSessionLogics(Profile profile, out List<ISessionLogic> sessionLogics)
    {
        sessionLogics = profile.Grouping is null
            ? SessionLogics.Where(s => s.Profile.ExtractedId == profile.ExtractedId).ToList()
            : SessionLogics.Where(s => string.Equals(s.Profile.Grouping?.Name, profile.Grouping.Name, StringComparison.OrdinalIgnoreCase)).ToList();
        return sessionLogics.Count > 0;
    }

    public bool TryGetSessionLogic(Profile profile, out ISessionLogic sessionLogic)
    {
        sessionLogic = SessionLogics.FirstOrDefault(s => s.Profile.ExtractedId == profile.ExtractedId);
        return sessionLogic is not null;
    }

    public void QueueSessionRemoval(Profile profile) => _removals.Enqueue(profile);

    public void QueueSessionAddition(Profile profile) => _additions.Enqueue(profile);

    /// <summary>
    /// A null profile (nothing left to select) is ignored.
    /// </summary>
    public void QueueSessionSelection(Profile profile)
    {
        if (profile is null)
        {
            return;
        }

        _selections.Enqueue(profile);
        OnStartProfileSwitch?.Invoke();
    }

    /// <summary>
    /// The session of the next queued removal; removals of profiles without a session are skipped.
    /// </summary>
    public bool TryDequeueSessionRemoval(out ISessionLogic sessionLogic)
    {
        sessionLogic = null;
        while (sessionLogic is null && _removals.TryDequeue(out var profile))
        {
            TryGetSessionLogic(profile, out sessionLogic);
        }

        return sessionLogic is not null;
    }

    public bool TryDequeueSessionAddition(out Profile profile) => _additions.TryDequeue(out profile);

    public bool TryDequeueSessionSelection(out Profile profile) => _selections.TryDequeue(out profile);

    public Profile GetFirstPrioritizedProfile() => GetFirstPrioritizedProfile(null);

    /// <summary>
    /// The profile selected last (kept in the settings) when it still exists, otherwise the first
    /// profile; the excluded profile (compared by reference) is never returned.
    /// </summary>
    public Profile GetFirstPrioritizedProfile(Profile excludedProfile)
    {
        var candidates = setup.Profiles.Where(p => !ReferenceEquals(p, excludedProfile)).ToList();
        var selectedId = settingsManager.Profile;
        return candidates.FirstOrDefault(p => p.ExtractedId == selectedId) ?? candidates.FirstOrDefault();
    }

    public void ClearSessions()
    {
        CurrentSessionLogic = null;
        foreach (var sessionLogic in SessionLogics)
        {
            sessionLogic.Dispose();
        }

        SessionLogics.Clear();
    }
}
