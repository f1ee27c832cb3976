using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login.Handler;

/// <summary>
/// Client certificate sign-in over CertificateLoginAction: the UI picks one of the store's certificates by thumbprint,
/// the PIN is asked for (ShowPinUi) unless PIN caching keeps it, and a fresh challenge of the controller is signed
/// with the certificate's key for POST /authentication/. A wrong PIN asks again; cancelling the PIN returns to the
/// choice of certificate; Refresh reads the store again.
/// </summary>
public class ConnectCertificateLoginHandler(
    IActionCenter actionCenter,
    AppSettings appSettings,
    LoginData loginData,
    ControllerLoginApi controllerLoginApi,
    ClientCertificateStore certificateStore)
    : ConnectLoginHandler<CertificateLoginAction>(actionCenter, appSettings, loginData, controllerLoginApi)
{
    private const string ChooseCertificateMessage = "Please choose a certificate.";
    private const string WrongPinMessage = "The PIN is not correct.";

    private readonly CertificateProvider _provider = loginData.IdentityProvider as CertificateProvider
        ?? throw new ErrorMessageException(DisplayMessages.InvalidIdentityProvider);

    /// <summary>
    /// Signs in by itself only with a cached PIN (PIN caching on).
    /// </summary>
    protected override bool CanAutoLogin(bool allowAutoLogin) =>
        allowAutoLogin && AppSettings.PinCaching && certificateStore.Load().Any(c => c.PinCached);

    protected override void DefaultActionData(CertificateLoginAction action)
    {
        LoadCertificates(action);
        action.UsePinCaching = AppSettings.PinCaching;
        action.ShowPinUi = false;
    }

    protected override void RemoveErrorMessages(CertificateLoginAction action) => action.RemoveErrorMessage();

    protected override void HandleCancel(CertificateLoginAction action)
    {
        // The request to the controller cannot be stopped; the choice is offered again.
        ForgetEnteredPin(action);
        action.ShowPinUi = false;
        RequestNewInput(action);
    }

    protected override void CleanUp(CertificateLoginAction action)
    {
        ForgetEnteredPin(action);
        action.ShowPinUi = false;
    }

    protected override async Task HandleInputAsync(CertificateLoginAction action)
    {
        if (action.Refresh)
        {
            action.Refresh = false;
            action.ShowPinUi = false;
            LoadCertificates(action);
            RequestNewInput(action);
            return;
        }

        if (action.CancelPinUi)
        {
            action.CancelPinUi = false;
            action.ShowPinUi = false;
            action.SelectedCertificate = null;
            ForgetEnteredPin(action);
            RequestNewInput(action);
            return;
        }

        if (action.CleanPin)
        {
            action.CleanPin = false;
            ForgetEnteredPin(action);
        }

        SecureCertificate certificate = action.SelectedCertificate;
        if (certificate == null)
        {
            Fail(action, new ErrorMessage(ChooseCertificateMessage));
            return;
        }

        using SecureBytes pin = action.Pin != null ? ToSecureBytes(action.Pin) : AppSettings.PinCaching ? certificate.GetCachedPin() : null;
        if (pin == null)
        {
            Log.Info($"PIN needed for certificate {certificate}.");
            action.ShowPinUi = true;
            RequestNewInput(action);
            return;
        }

        if (!Sign(action, certificate, pin))
        {
            return;
        }

        try
        {
            await LoginAsync();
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
            Fail(action, e.ErrorMessage);
        }
    }

    /// <summary>
    /// Signs a fresh challenge of the controller; false (with the error on the action) when that fails.
    /// </summary>
    private bool Sign(CertificateLoginAction action, SecureCertificate certificate, SecureBytes pin)
    {
        try
        {
            ProviderNameObject details = FetchProviderDetails();
            if (string.IsNullOrEmpty(details?.Challenge))
            {
                Log.Warn($"The controller gave no challenge for {_provider}.");
                Fail(action, new ErrorMessage(DisplayMessages.PleaseContactYourAdministrator));
                return false;
            }

            _provider.SignChallenge(certificate, details.Challenge, pin);
        }
        catch (CryptographicException e)
        {
            Log.Info($"Certificate {certificate} did not open with the PIN: {e.Message}");
            certificate.RemoveCertificatePin();
            ForgetEnteredPin(action);
            action.ShowPinUi = true;
            Fail(action, new ErrorMessage(WrongPinMessage));
            return false;
        }
        catch (ErrorMessageException e)
        {
            Fail(action, e.ErrorMessage);
            return false;
        }

        if (AppSettings.PinCaching)
        {
            certificate.CachePin(pin);
        }
        else
        {
            certificate.RemoveCertificatePin();
        }

        ForgetEnteredPin(action);
        action.ShowPinUi = false;
        return true;
    }

    /// <summary>
    /// Reads the store. The selection keeps its thumbprint, else the certificate used last, else (PIN caching on) one
    /// with a cached PIN is chosen. With PIN caching off no PIN stays cached.
    /// </summary>
    private void LoadCertificates(CertificateLoginAction action)
    {
        var certificates = certificateStore.Load();
        if (!AppSettings.PinCaching)
        {
            certificates.ForEach(c => c.RemoveCertificatePin());
        }

        string selected = action.SelectedCertificate?.Id ?? _provider.SecureCertificate?.Id
            ?? certificates.Find(c => c.PinCached)?.Id;
        action.Certificates = certificates;
        action.SelectedCertificate = certificates.Find(c => c.Id == selected);
    }

    private void Fail(CertificateLoginAction action, ErrorMessage errorMessage)
    {
        Log.Info($"Certificate sign-in failed: {errorMessage}");
        action.ErrorMessage = errorMessage;
        RequestNewInput(action);
    }

    private static void ForgetEnteredPin(CertificateLoginAction action)
    {
        action.Pin?.Dispose();
        action.Pin = null;
    }

    private static SecureBytes ToSecureBytes(SecureString pin) => new(new NetworkCredential(string.Empty, pin).Password);
}
