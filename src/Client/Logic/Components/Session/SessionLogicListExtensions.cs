using System.Collections.Generic;
using System.Threading;

namespace Shared.Client.Logic.Components.Session;

public static class SessionLogicListExtensions
{
    public static Task<ISessionLogic> SelectSessionLogicAsync(this List<ISessionLogic> sessionLogics, System.DateTimeOffset now, CancellationToken cancellationToken) => throw new NotImplementedException();

    public static ISessionLogic SelectSessionLogicOnWeight(this List<ISessionLogic> sessionLogics, System.Random random) => throw new NotImplementedException();
}
