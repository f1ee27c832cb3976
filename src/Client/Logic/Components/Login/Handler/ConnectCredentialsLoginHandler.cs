/*
 * Handles a username and password sign-in. DefaultActionData pre-fills the action from the
 * credentials remembered for profileId. HandleInputAsync then takes either those stored
 * credentials or the typed ones, checks them, hands them to the CredentialsProvider and calls the
 * base LoginAsync. On success, the RememberMe choice stores or removes the credentials before
 * Finish; failures put an ErrorMessage on the action and ask for new input. HandleInputAsync owns
 * its SecureBytes password copy and disposes it on every path.
 */
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Cryptography;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login.Handler;

/// <summary>
/// Username and password sign-in over CredentialsLoginAction. "Remember me" keeps the credentials of a
/// successful sign-in for the profile (RememberedCredentials); the UI may then sign in with
/// UseStoredCredentials instead of a password, and with "keep credentials" on (or forced by the
/// controller) the session signs in by itself at start.
/// </summary>
public class ConnectCredentialsLoginHandler(
    IActionCenter actionCenter,
    AppSettings appSettings,
    LoginData loginData,
    ControllerLoginApi controllerLoginApi,
    RememberedCredentials rememberedCredentials,
    string profileId)
    : ConnectLoginHandler<CredentialsLoginAction>(actionCenter, appSettings, loginData, controllerLoginApi)
{
    /// <summary>
    /// A controller setting of On or Off wins; any other ForceKeepMeSignedIn value falls back to
    /// the user's KeepCredentials setting.
    /// </summary>
    private bool KeepSignedIn => LoginData.ForceKeepMeSignedIn switch
    {
        Toggle.On => true,
        Toggle.Off => false,
        _ => AppSettings.KeepCredentials
    };

    protected override AuthenticationDisplayMessages AuthenticationDisplayMessages { get; } = new();

    /// <summary>
    /// Signing in by itself needs all three: the caller allows it, keep-signed-in applies, and
    /// credentials exist for this profile.
    /// </summary>
    protected override bool CanAutoLogin(bool allowAutoLogin) =>
        allowAutoLogin && KeepSignedIn && rememberedCredentials.Exists(profileId);

    protected override void DefaultActionData(CredentialsLoginAction action)
    {
        // Only the username is used here, so the fetched password is disposed at once; it is null
        // when nothing is stored.
        var stored = rememberedCredentials.TryFetch(profileId, out var username, out var password);
        password?.Dispose();
        if (stored)
        {
            action.Username = username;
        }

        action.RememberMe = stored;
        // Both flags follow the same result, so a profile with stored credentials starts with
        // RememberMe on and the stored credentials selected.
        action.UseStoredCredentials = stored;
    }

    /// <summary>
    /// Nothing to clear, because Fail always overwrites ErrorMessage.
    /// </summary>
    protected override void RemoveErrorMessages(CredentialsLoginAction action)
    {
    }

    protected override void HandleCancel(CredentialsLoginAction action)
    {
        // The request to the controller cannot be stopped; the action is offered again.
        RequestNewInput(action);
    }

    protected override void CleanUp(CredentialsLoginAction action)
    {
        action.Password?.Dispose();
        action.Password = null;
    }

    protected override async Task HandleInputAsync(CredentialsLoginAction action)
    {
        string username;
        SecureBytes password;
        if (action.UseStoredCredentials)
        {
            // If the stored credentials are gone, the action switches back to typed input, so the
            // next attempt reads Username and Password.
            if (!rememberedCredentials.TryFetch(profileId, out username, out password))
            {
                action.UseStoredCredentials = false;
                Fail(action, new ErrorMessage("No remembered credentials. Please enter your password."));
                return;
            }
        }
        else
        {
            username = action.Username;
            // Cloned so the finally block can dispose this copy without destroying the action's
            // own Password, which CleanUp disposes.
            password = action.Password?.Clone();
        }

        // A whitespace username, a null password or an empty password all fail here. The copy is
        // disposed now because this return happens before the try, so the finally block never
        // runs.
        if (string.IsNullOrWhiteSpace(username) || password is null || password.ToUnsecureString().Length == 0)
        {
            password?.Dispose();
            Fail(action, new ErrorMessage("Please enter your username and password."));
            return;
        }

        try
        {
            // Runs inside the try, so an identity provider that is not a CredentialsProvider ends
            // in ErrorMessageException and is handled like a failed sign-in.
            ApplyCredentials(username, password);
            await LoginAsync();
            if (action.RememberMe)
            {
                // Stored only after LoginAsync returns, so only credentials the controller
                // accepted are remembered; the on-boarding OTP path skips this.
                rememberedCredentials.Store(profileId, username, password);
            }
            else
            {
                rememberedCredentials.Remove(profileId);
            }

            Finish(LoginState.LoggingIn);
        }
        catch (OnBoardingOtpException e)
        {
            try
            {
                ContinueWithOnBoardingOtp(e);
            }
            catch (ErrorMessageException ex)
            {
                Fail(action, ex.ErrorMessage);
            }
        }
        catch (ErrorMessageException e)
        {
            // Remembered credentials that the controller refuses are not offered again.
            action.UseStoredCredentials = false;
            Fail(action, e.ErrorMessage);
        }
        finally
        {
            // Disposes the fetched or cloned copy on every path out of the try, including OTP
            // continuation and failures.
            password.Dispose();
        }
    }

    private void Fail(CredentialsLoginAction action, ErrorMessage errorMessage)
    {
        Log.Info($"Credentials sign-in failed: {errorMessage}");
        action.ErrorMessage = errorMessage;
        RequestNewInput(action);
    }

    private void ApplyCredentials(string username, SecureBytes password)
    {
        if (LoginData.IdentityProvider is not CredentialsProvider credentialsProvider)
        {
            throw new ErrorMessageException(DisplayMessages.InvalidIdentityProvider);
        }

        credentialsProvider.SetCredentials(username, password);
    }
}
