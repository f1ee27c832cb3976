namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// A login action that can remember credentials and take part in automatic sign-in.
/// </summary>
public interface IAuthenticationsAction
{
    bool RememberMe { get; set; }

    bool UseStoredCredentials { get; set; }

    bool AutoLoginOngoing { get; set; }
}
