using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Types;

namespace Shared.Client.Logic.Components.Setup;

public class SetupLogic
{
    public event Action OnSetupUpdated;

    public Task ReloadProfilesForWebAsync() => throw new NotImplementedException();

    public Task SetProfileAsync(string profileId) => throw new NotImplementedException();

    public Task RemoveProfileAsync(Profile profile) => throw new NotImplementedException();

    public bool HandleProfileConfiguration(ProfileSettingsContract profileSettings, ConfiguringCollectiveIdentifier configuringCollectiveIdentifier, bool applyProfilesDirectly) => throw new NotImplementedException();

    public Task ApplyProfileConfigurationsFromDiskAsync() => throw new NotImplementedException();
}
