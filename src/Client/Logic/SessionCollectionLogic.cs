/*
 * Runs a collection of per-profile session logics from a periodic ProcessAsync call. Each call
 * first applies queued removals, then additions, then selections. If no session is current it
 * selects the highest prioritized profile, and then it processes idle logic and the current
 * session. A profile switch suspends a logged-in current session and lets the target profile's
 * group choose one of its sessions; AbortProfileSelection can cancel that choice. When the current
 * session changes, the collective-failover handler moves to the new session, so a failover queues
 * a new selection within the same group. While a fallback profile is current, a timer periodically
 * checks the group's weighted profiles and prompts the user to reconnect to one that is reachable
 * again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.ClientIdle;
using Shared.Client.Logic.Components.MacroHooks;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.Provider;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic;

public class SessionCollectionLogic : IDisposable
{
    private readonly SessionLogicFactory _sessionLogicFactory;
    private readonly SessionCollection _sessionCollection;
    private readonly IClientIdleLogic _idleLogic;
    /// <summary>
    /// Id of the reconnect prompt, used to tell whether an offer is already pending in the
    /// fallback's action center.
    /// </summary>
    private const string ReconnectFallbackId = "reconnect-fallback-profile";

    /// <summary>
    /// The calm interval at which the fallback checks its group's weighted profiles, restarted when the fallback is
    /// chosen; it never times out once the offer is made (pending, or answered by keeping the fallback).
    /// </summary>
    private readonly RetryTimer _fallbackCheckTimer = new(60, RetryTimer.Behavior.ForceNeverTimeout);

    public SessionCollectionLogic(SessionLogicFactory sessionLogicFactory, SessionCollection sessionCollection, IClientIdleLogic idleLogic)
    {
        _sessionLogicFactory = sessionLogicFactory;
        _sessionCollection = sessionCollection;
        _idleLogic = idleLogic;
        // Unsubscribes whatever session is current when the event fires and subscribes the next
        // one, so only one session's failover reaches QueueFailover.
        _sessionCollection.OnSessionChanging += next =>
        {
            if (CurrentSessionLogic != null)
            {
                CurrentSessionLogic.OnCollectiveFailoverTriggered -= QueueFailover;
            }

            if (next != null)
            {
                next.OnCollectiveFailoverTriggered += QueueFailover;
            }
        };
    }

    public event Action OnSendCurrentState;
    public event FinishProfileSwitchDelegate OnFinishProfileSwitch;
    public event Action<string> OnProfileSelected;

    private List<ISessionLogic> SessionLogics => _sessionCollection.SessionLogics;
    private ISessionLogic CurrentSessionLogic
    {
        get => _sessionCollection.CurrentSessionLogic;
        set => _sessionCollection.CurrentSessionLogic = value;
    }

    private CancellationTokenSource _profileSelectionCts;

    /// <summary>
    /// Cancelling makes SelectSessionLogicAsync throw OperationCanceledException, which
    /// ProcessSwitchSessionAsync handles. Does nothing when no selection is running.
    /// </summary>
    public void AbortProfileSelection()
    {
        _profileSelectionCts?.Cancel();
    }

    /// <summary>
    /// True while a selection's token source exists and has not been cancelled, or while more
    /// selections are queued.
    /// </summary>
    public bool ProfileSelectionOngoing => (_profileSelectionCts?.IsCancellationRequested == false) || _sessionCollection.HasQueuedSessionSelections();

    public bool IsFallbackSession()
    {
        // Grouping weight 0 marks the fallback profile. A missing session, profile or grouping
        // yields false.
        return CurrentSessionLogic?.Profile?.Grouping?.IsFallback == true;
    }

    /// <summary>
    /// Returns the earliest UnavailableAt among the current profile's group, or MinValue when the
    /// collection has no group for it. A current session is required.
    /// </summary>
    public DateTimeOffset GetFirstUnavailableAtInGroup()
    {
        var profile = CurrentSessionLogic.Profile;
        return _sessionCollection.TryGetSessionLogics(profile, out var sessionLogics) ? sessionLogics.Min(s => s.UnavailableAt) : DateTimeOffset.MinValue;
    }

    public async Task<bool> ProcessAsync(Time currentTime)
    {
        // Removals run first because removing the current session queues a replacement selection,
        // which the selection loop below handles in the same pass.
        while (_sessionCollection.TryDequeueSessionRemoval(out var sessionToBeRemoved))
        {
            RemoveSession(sessionToBeRemoved);
        }

        while (_sessionCollection.TryDequeueSessionAddition(out var sessionToBeAdded))
        {
            await CreateSessionLogicAsync(sessionToBeAdded);
        }

        while (_sessionCollection.TryDequeueSessionSelection(out var sessionToBeSelected))
        {
            await ProcessSwitchSessionAsync(currentTime, sessionToBeSelected);
        }

        // Runs when nothing was selected, or when a removal or a cancelled selection left no
        // current session.
        if (CurrentSessionLogic == null)
        {
            var profile = _sessionCollection.GetFirstPrioritizedProfile();

            if (profile != null)
            {
                Log.Info("No current session logic, selecting the highest prioritized profile.");
                await ProcessSwitchSessionAsync(currentTime, profile);
            }
        }

        if (CurrentSessionLogic == null)
        {
            return false;
        }

        // Idle logic sees every session, but only the current one is processed.
        await _idleLogic.ProcessAsync(currentTime, SessionLogics);
        await CurrentSessionLogic.ProcessAsync(currentTime);
        // The timer is restarted inside OfferPreferredProfileAsync, so with the 60 interval the
        // group is checked at most once per interval.
        if (IsFallbackSession() && _fallbackCheckTimer.HasTimedOut(currentTime))
        {
            await OfferPreferredProfileAsync(currentTime);
        }

        return true;
    }

    /// <summary>
    /// A collective failover of the current group profile (now marked unavailable) runs the group's selection again.
    /// </summary>
    private void QueueFailover()
    {
        // Profiles without grouping do not fail over this way. An already queued selection is not
        // queued a second time.
        if (CurrentSessionLogic?.Profile.Grouping != null && !_sessionCollection.HasQueuedSessionSelections())
        {
            Log.Info($"{CurrentSessionLogic.Profile.ToLogString()} failed over; choosing again in its group.");
            _sessionCollection.QueueSessionSelection(CurrentSessionLogic.Profile);
        }
    }

    /// <summary>
    /// Offers once to leave the fallback for a weighted profile of its group that is reachable again: reconnecting
    /// switches to it, cancelling keeps the fallback and stops asking until the fallback is chosen anew.
    /// </summary>
    private async Task OfferPreferredProfileAsync(Time currentTime)
    {
        // Restarted before probing, so the next check is a full interval later whatever the
        // outcome.
        _fallbackCheckTimer.RestartTimer(currentTime);
        var fallback = CurrentSessionLogic;
        _sessionCollection.TryGetSessionLogics(fallback.Profile, out var group);
        // Only weighted members are candidates. A profile with null grouping gives null, which is
        // not equal to false, so it is skipped.
        foreach (var preferred in group.Where(s => s.Profile.Grouping?.IsFallback == false))
        {
            // Once a prompt is pending, the remaining candidates are skipped before any probe
            // runs, so at most one offer exists at a time.
            if (fallback.ActionCenter.GetUserActionFromId(ReconnectFallbackId) != null || !await preferred.IsAvailableAsync(CancellationToken.None))
            {
                continue;
            }

            Log.Info($"{preferred.Profile.ToLogString()} is reachable again; offering to reconnect.");
            _fallbackCheckTimer.TimeoutBehavior = RetryTimer.Behavior.ForceNeverTimeout;
            var offer = new UserPromptAction("reconnectFallbackProfile", ReconnectFallbackId,
                $"The preferred profile '{preferred.Profile.Name}' is available again. Reconnect to it?");
            // Any answer removes the prompt. Only a non-null Answer queues the preferred profile;
            // a null Answer keeps the fallback.
            offer.OnUserInput += () =>
            {
                fallback.ActionCenter.RemoveRequest(offer, true);
                if (offer.Answer != null)
                {
                    _sessionCollection.QueueSessionSelection(preferred.Profile);
                }
            };
            fallback.ActionCenter.RequestNewInput(offer);
        }
    }

    private async Task ProcessSwitchSessionAsync(Time currentTime, Profile profile)
    {
        Log.Info($"Switching to {profile.ToLogString()}");
        // A new token source for each switch. ProfileSelectionOngoing and AbortProfileSelection
        // read it.
        _profileSelectionCts = new CancellationTokenSource();
        OnSendCurrentState?.Invoke();
        // Remembered so the login error is cleared only when the switch really changes profile.
        var lastProfileId = CurrentSessionLogic?.Profile?.ExtractedId;

        // Only a logged-in session is suspended, and it is processed once more before the target
        // group is looked up.
        if (CurrentSessionLogic?.ConnectionStatus.IsLoggedIn() == true)
        {
            Log.Info($"Suspending the previous {CurrentSessionLogic.Profile.ToLogString()}");
            await CurrentSessionLogic.SuspendAsync();
            await CurrentSessionLogic.ProcessAsync(currentTime);
        }

        // A profile without a group gets a one-element list holding a newly created session.
        var sessionLogics = await FindOrCreateSessionLogicsAsync(profile);

        try
        {
            // On cancellation this assignment does not happen, so the previous session stays
            // current.
            CurrentSessionLogic = await sessionLogics.SelectSessionLogicAsync(currentTime.ToDateTimeOffset(), _profileSelectionCts.Token);
        }
        catch (OperationCanceledException)
        {
            Log.Info("Profile selection was aborted by user. Keeping the previous profile.");

            if (CurrentSessionLogic == null)
            {
                Log.Info("No previous profile. Selecting profile in group.");
                // With no previous session to keep, a weighted random pick from the group ensures
                // something is current.
                CurrentSessionLogic = sessionLogics.SelectSessionLogicOnWeight(new Random());
            }
        }
        finally
        {
            // Runs on success, cancellation or any other exception. Clearing the source makes
            // ProfileSelectionOngoing false unless more selections are queued.
            _profileSelectionCts.Dispose();
            _profileSelectionCts = null;

            if (CurrentSessionLogic?.Profile?.ExtractedId is { } profileId)
            {
                OnProfileSelected?.Invoke(profileId);
            }

            // If the current session is null, the comparison with false fails, so nothing is
            // cleared. A license-expired error is kept even when the profile changes.
            if (CurrentSessionLogic?.Profile?.ExtractedId != lastProfileId && CurrentSessionLogic?.IsLicenseExpiredErrorMessage() == false)
            {
                CurrentSessionLogic?.ClearLoginErrorMessage();
            }

            CurrentSessionLogic?.ResetAllSitesDownTimeStamp();
            OnFinishProfileSwitch?.Invoke();
            OnSendCurrentState?.Invoke();
        }

        if (IsFallbackSession())
        {
            // Switching to the fallback starts a full interval before the first reconnect offer.
            _fallbackCheckTimer.RestartTimer(currentTime);
        }

        // Also resumes the previous session when a cancelled selection kept it after it was
        // suspended above.
        if (CurrentSessionLogic?.IsSuspended == true)
        {
            Log.Info($"Resuming {CurrentSessionLogic.Profile.ToLogString()}.");
            CurrentSessionLogic.Resume();
        }

        Log.Info($"Switched to {CurrentSessionLogic?.Profile?.ToLogString() ?? "[NO PROFILE]"}.");
    }

    private async Task<List<ISessionLogic>> FindOrCreateSessionLogicsAsync(Profile profile)
    {
        if (!_sessionCollection.TryGetSessionLogics(profile, out var sessionLogics))
        {
            sessionLogics = new List<ISessionLogic>(1)
            {
                await CreateSessionLogicAsync(profile),
            };
        }

        return sessionLogics;
    }

    private void AddSessionLogic(ISessionLogic sessionLogic)
    {
        // Each profile keeps at most one session logic; a second one for the same profile is
        // silently dropped.
        if (_sessionCollection.TryGetSessionLogic(sessionLogic.Profile, out _))
        {
            return;
        }

        SessionLogics.Add(sessionLogic);
    }

    private async Task<ISessionLogic> CreateSessionLogicAsync(Profile profile)
    {
        // Returns the existing session rather than creating a second one for the same profile.
        if (_sessionCollection.TryGetSessionLogic(profile, out var sessionLogic))
        {
            Log.Warn($"Session for {profile.ToLogString()} already exists ");
            return sessionLogic;
        }

        Log.Info($"Creating session for {profile.ToLogString()}.");

        var newSessionLogic = await _sessionLogicFactory.CreateAsync(profile);
        AddSessionLogic(newSessionLogic);
        return newSessionLogic;
    }

    private void RemoveSession(ISessionLogic session)
    {
        Log.Info($"Removing session {session.Profile.ToLogString()}.");

        // A session that is not in the list is neither disposed nor announced.
        if (!SessionLogics.Remove(session))
        {
            Log.Info("Could not find the session.");
            return;
        }

        // Removing the current session clears it and queues the profile that
        // GetFirstPrioritizedProfile returns for the removed profile. The next ProcessAsync pass
        // handles that selection.
        if (session == CurrentSessionLogic)
        {
            CurrentSessionLogic = null;
            _sessionCollection.QueueSessionSelection(_sessionCollection.GetFirstPrioritizedProfile(session.Profile));
        }

        session.Dispose();

        OnSendCurrentState?.Invoke();
    }

    public async Task SuspendAsync()
    {
        // With no current session this awaits a completed task.
        await (CurrentSessionLogic?.SuspendAsync() ?? Task.CompletedTask);
    }

    public void Resume()
    {
        CurrentSessionLogic?.Resume();
    }

    public void Logout(bool removeCredentials, ErrorMessage errorMessage = null)
    {
        CurrentSessionLogic?.Logout(removeCredentials, errorMessage);
        // Raised even when there is no current session.
        OnFinishProfileSwitch?.Invoke();
    }

    public void PortalBannerShown()
    {
        CurrentSessionLogic?.PortalBannerShown();
    }


    public async Task AddProfileConfigurationUserActionAsync(Func<Task> applyProfileConfiguration)
    {
        // Requires a current session; there is no null check here, unlike the methods above.
        await CurrentSessionLogic.HandleProfileConfigurationChangedAsync(applyProfileConfiguration);
    }

    public void RemoveProfileConfigurationUserAction()
    {
        CurrentSessionLogic.AbortPendingUserActions(typeof(ProfileConfigurationUpdateAction));
    }

    public void Dispose()
    {
        // Clearing is delegated to the collection.
        _sessionCollection.ClearSessions();
    }
}
