/*
 * On each pass it is given the current sessions and notes when each logged-in session was first
 * seen. A session is signed out when its inactivity timeout has passed since the later of that
 * time and the last UI activity. Activity is one timestamp shared by all sessions. NotifyActivity
 * writes that timestamp atomically, so it can run while a pass is in progress.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ClientIdle;

/// <summary>
/// Signs a session out once it has been signed in for longer than the inactivity timeout the
/// controller set, without user activity (a call from the UI) in that time.
/// </summary>
public class ClientIdleLogic : IClientIdleLogic
{
    /// <summary>
    /// Keyed by the session object itself; it holds only sessions seen logged in.
    /// </summary>
    private readonly Dictionary<ISessionLogic, DateTimeOffset> _loggedInSince = [];
    /// <summary>
    /// Kept as ticks so Interlocked can read and write it as one long; it starts at construction,
    /// so startup counts as activity.
    /// </summary>
    private long _lastActivityTicks = DateTimeOffset.UtcNow.UtcTicks;

    public void NotifyActivity()
    {
        Interlocked.Exchange(ref _lastActivityTicks, DateTimeOffset.UtcNow.UtcTicks);
    }

    public Task ProcessAsync(Time currentTime, List<ISessionLogic> sessionLogics)
    {
        var now = currentTime.ToDateTimeOffset();
        var lastActivity = new DateTimeOffset(Interlocked.Read(ref _lastActivityTicks), TimeSpan.Zero);

        // Sessions that left the list or are no longer logged in are forgotten, so a later login
        // starts a fresh timer.
        foreach (var gone in _loggedInSince.Keys.Where(s => !sessionLogics.Contains(s) || !s.ConnectionStatus.IsLoggedIn()).ToList())
        {
            _loggedInSince.Remove(gone);
        }

        foreach (var sessionLogic in sessionLogics.Where(s => s.ConnectionStatus.IsLoggedIn()))
        {
            if (!_loggedInSince.TryGetValue(sessionLogic, out var since))
            {
                // A newly logged-in session is only recorded; its timeout is first checked on the
                // next pass.
                _loggedInSince[sessionLogic] = now;
                continue;
            }

            // Without a timeout a session is never signed out here.
            if (sessionLogic.InactivityTimeout is not { } timeout)
            {
                continue;
            }

            // Example: logged in at 10:00 with a 15-minute timeout; last activity at 09:50 gives
            // activeAt 10:00 and sign-out on the first pass after 10:15, while activity at 10:05
            // moves it to after 10:20.
            var activeAt = lastActivity > since ? lastActivity : since;
            if (now - activeAt <= timeout)
            {
                continue;
            }

            Log.Info($"{sessionLogic.Profile.ToLogString()} had no activity for {timeout.TotalMinutes} minutes; signing out.");
            // Removed before Logout; if the session still reports logged in on the next pass, it
            // is recorded again with a fresh time.
            _loggedInSince.Remove(sessionLogic);
            sessionLogic.Logout(false, new ErrorMessage($"Signed out after {timeout.TotalMinutes:0} minutes without activity."));
        }

        return Task.CompletedTask;
    }
}
