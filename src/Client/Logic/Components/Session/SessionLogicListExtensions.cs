using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// Chooses the session of a profile group: a weighted session signed in and not failed over stays;
/// otherwise the weighted profiles are tried in a weighted random order, then the fallbacks (weight 0),
/// and the first whose controller answers wins.
/// </summary>
public static class SessionLogicListExtensions
{
    public static async Task<ISessionLogic> SelectSessionLogicAsync(this List<ISessionLogic> sessionLogics, DateTimeOffset now, CancellationToken cancellationToken)
    {
        if (sessionLogics.Count == 1)
        {
            return sessionLogics[0];
        }

        var loggedIn = sessionLogics.FirstOrDefault(s => s.ConnectionStatus.IsLoggedIn() && !IsFallback(s) && s.UnavailableAt == DateTimeOffset.MaxValue);
        if (loggedIn is not null)
        {
            return loggedIn;
        }

        var random = new Random();
        var order = WeightedOrder(sessionLogics.Where(s => !IsFallback(s)).ToList(), random)
            .Concat(sessionLogics.Where(IsFallback));

        foreach (var sessionLogic in order)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (await sessionLogic.IsAvailableAsync(cancellationToken))
            {
                return sessionLogic;
            }

            Log.Info($"{sessionLogic.Profile.ToLogString()} is not reachable at {now:O}.");
        }

        Log.Warn("No profile of the group is reachable; choosing by weight.");
        return sessionLogics.SelectSessionLogicOnWeight(random);
    }

    /// <summary>
    /// A weighted random pick among the weighted profiles; the fallbacks only when there is no other.
    /// </summary>
    public static ISessionLogic SelectSessionLogicOnWeight(this List<ISessionLogic> sessionLogics, Random random)
    {
        var weighted = sessionLogics.Where(s => !IsFallback(s)).ToList();
        return weighted.Count > 0 ? WeightedOrder(weighted, random).First() : sessionLogics.FirstOrDefault();
    }

    private static bool IsFallback(ISessionLogic sessionLogic) => sessionLogic.Profile.Grouping?.IsFallback == true;

    private static int Weight(ISessionLogic sessionLogic) => Math.Max(1, sessionLogic.Profile.Grouping?.Weight ?? 1);

    /// <summary>
    /// Draws without replacement, each remaining session with a chance proportional to its weight.
    /// </summary>
    private static IEnumerable<ISessionLogic> WeightedOrder(List<ISessionLogic> sessionLogics, Random random)
    {
        var remaining = new List<ISessionLogic>(sessionLogics);
        while (remaining.Count > 0)
        {
            var draw = random.Next(remaining.Sum(Weight));
            var index = 0;
            while (draw >= Weight(remaining[index]))
            {
                draw -= Weight(remaining[index]);
                index++;
            }

            yield return remaining[index];
            remaining.RemoveAt(index);
        }
    }
}
