using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;

namespace Shared.Client.Logic.Factory;

public class SessionLogicFactory
{
    public Task<ISessionLogic> CreateAsync(Profile profile) => throw new NotImplementedException();
}
