using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types;

public class RenewalMfaConsumable : IConsumable
{
    public RenewalMfaConsumable(string otpMessage, Action<PostAuthenticationResponse> onNewClaimsToken, Action onAuthenticationExpired, Action onLogout, Action onCollectiveFailover) { }
}
