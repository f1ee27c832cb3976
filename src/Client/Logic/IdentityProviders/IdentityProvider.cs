using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.IdentityProviders;

public abstract class IdentityProvider
{
    public string Name { get; }

    public bool RequireUiAction { get; }

    public void DiscardToken(bool flag) => throw new NotImplementedException();

    public LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo) => throw new NotImplementedException();

    public static IdentityProvider CreateDefaultProviderFromContract(ProviderNameObject providerNameObject) => throw new NotImplementedException();
}
