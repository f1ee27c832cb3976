/*
 * Copies the seed that the first sign-in step left in the login data onto the action, then turns
 * the user's answer into an OTP with the seed's Answer. It signs in with that OTP while also
 * waiting on a cancel signal for a push approval. A refusal or a cancel puts the action back for
 * new input; a success finishes the step in LoggingIn.
 */
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Exceptions.Otp;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login.Handler;

/// <summary>
/// The on-boarding OTP after a sign-in the controller accepted only with one, over OnBoardingOtpAction and the same
/// login data: shows the seed (a new secret, a RADIUS challenge, push or security key) and signs in with the answer.
/// Cancel stops waiting for a push approval (the answer is then ignored), or else goes back to the first sign-in step.
/// </summary>
public class ConnectOnBoardingOtpLoginHandler(IActionCenter actionCenter, AppSettings appSettings, LoginData loginData,
    ControllerLoginApi controllerLoginApi)
    : ConnectLoginHandler<OnBoardingOtpAction>(actionCenter, appSettings, loginData, controllerLoginApi)
{
    private readonly ControllerLoginApi _controllerLoginApi = controllerLoginApi;
    /// <summary>
    /// Completed by HandleCancel while a push is awaited. The login call polls it through its
    /// callback, and HandleInputAsync races against its task.
    /// </summary>
    private TaskCompletionSource _pushCanceled = new();

    /// <summary>
    /// An on-boarding OTP always comes from the user, so this step never signs in by itself.
    /// </summary>
    protected override bool CanAutoLogin(bool allowAutoLogin) => false;

    protected override void DefaultActionData(OnBoardingOtpAction action)
    {
        var seed = LoginData.OnBoardingOtpSeed;
        action.Message = seed.Message ?? LoginData.OnBoardingOtpMessage;
        action.Secret = (seed as SecretOtp)?.Secret;
        action.Barcode = (seed as SecretOtp)?.Barcode;
        action.OtpAuthUrl = (seed as SecretOtp)?.OtpAuthUrl;
        action.InputType = seed.InputType;
        action.Push = seed is PushOtp;
        action.FIDO2 = seed is FIDO2Otp;
        // The PIN flag is read from the static FIDO2Otp.PinRequired and counts only when the seed
        // is FIDO2.
        action.FIDO2PinRequired = action.FIDO2 && FIDO2Otp.PinRequired;
    }

    protected override void RemoveErrorMessages(OnBoardingOtpAction action)
    {
        action.ExtraErrorMessage = null;
    }

    protected override void HandleCancel(OnBoardingOtpAction action)
    {
        if (action.WaitingPush)
        {
            // TrySetResult lets a second cancel pass without throwing; the pending
            // HandleInputAsync then takes the OtpCanceledException path.
            _pushCanceled.TrySetResult();
            return;
        }

        Finish(LoginState.Login);
    }

    protected override void CleanUp(OnBoardingOtpAction action)
    {
        action.Otp = null;
        action.Fido2Pin = null;
    }

    protected override async Task HandleInputAsync(OnBoardingOtpAction action)
    {
        try
        {
            var otp = LoginData.OnBoardingOtpSeed.Answer(action.Otp, action.Fido2Pin);
            // A new source for each attempt, so a cancel left over from an earlier push cannot end
            // this one.
            _pushCanceled = new TaskCompletionSource();
            var login = _controllerLoginApi.LoginWithOnBoardingOtpAsync(LoginData, otp, () => _pushCanceled.Task.IsCompleted);
            // If the cancel wins, the login task is not awaited here and its outcome is dropped.
            if (await Task.WhenAny(login, _pushCanceled.Task) != login)
            {
                throw new OtpCanceledException();
            }

            await login;
            Finish(LoginState.LoggingIn);
        }
        catch (ErrorMessageException e)
        {
            Log.Info($"On-boarding OTP refused: {e.Message}");
            action.WaitingPush = false;
            action.ErrorMessage = e.ErrorMessage;
            RequestNewInput(action);
        }
        catch (OtpCanceledException)
        {
            action.WaitingPush = false;
            RequestNewInput(action);
        }
        finally
        {
            // Runs on success, refusal and cancel alike, so the entered OTP is never offered
            // again.
            action.Otp = null;
        }
    }
}
