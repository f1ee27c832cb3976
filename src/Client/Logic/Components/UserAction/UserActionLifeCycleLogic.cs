using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Exceptions.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.UserAction;

/// <summary>
/// Turns consumables (message of the day, password warning, MFA and token renewal) and the remedies gateways ask for
/// into user actions of the session's action center, and does what the UI's answer asks (at the controller when it
/// earns a new claims token). An action with the id of a pending one replaces it; a remedy pending or just answered is
/// not asked again. The remedies of one gateway share a group id.
/// </summary>
public class UserActionLifeCycleLogic : IRemedyConsumer
{
    private const string RenewalGroup = "renewal";

    private readonly ControllerApi _controllerApi;
    private readonly ITokenProvider _tokenProvider;
    private readonly Func<IdentityProvider> _identityProvider;
    private static readonly TimeSpan AnsweredGrace = TimeSpan.FromSeconds(30);

    private readonly ConcurrentDictionary<string, string> _reasons = new();
    private readonly ConcurrentDictionary<string, DateTime> _answered = new();

    /// <param name="identityProvider">The session's identity provider (renewal, enter password).</param>
    public UserActionLifeCycleLogic(ActionCenter actionCenter = null, ProviderHandlerFactory providerHandlerFactory = null,
        ControllerApi controllerApi = null, ITokenProvider tokenProvider = null, Func<IdentityProvider> identityProvider = null)
    {
        ActionCenter = actionCenter ?? new ActionCenter();
        ProviderHandlerFactory = providerHandlerFactory;
        _controllerApi = controllerApi;
        _tokenProvider = tokenProvider;
        _identityProvider = identityProvider ?? (() => null);
        ActionCenter.AppShortcutStore.Source = () => _tokenProvider?.AuthorizationData;
    }

    public ActionCenter ActionCenter { get; }

    /// <summary>
    /// Makes the SAML/OIDC handlers of the session (sign-in and token renewal); null: none.
    /// </summary>
    public ProviderHandlerFactory ProviderHandlerFactory { get; }

    /// <summary>
    /// The handler that renews the tokens of a signed-in session's provider (null: none needed, or no factory).
    /// </summary>
    public ProviderHandler CreateProviderHandler(IdentityProvider identityProvider) =>
        ProviderHandlerFactory?.CreateProviderHandler(identityProvider, true);

    /// <summary>
    /// The renewal by the user ended: its prompts go, or show the error.
    /// </summary>
    public void TokenRenewalResult(ErrorMessage errorMessage)
    {
        foreach (var action in ActionCenter.GetPendingConsumerActions().OfType<UserPromptAction>().Where(a => a.GroupId == RenewalGroup))
        {
            action.ErrorMessage = errorMessage;
            if (errorMessage == null)
            {
                ActionCenter.RemoveRequest(action, true);
            }
            else
            {
                ActionCenter.RequestNewInput(action);
            }
        }
    }

    public async Task ConsumeAsync(IConsumable consumable)
    {
        switch (consumable)
        {
            case MotdConsumable motd:
                Show(new MessageOfTheDayAction(motd.Collective, motd.MessageOfTheDay), Done);
                break;
            case PasswordWarningConsumable warning:
                Show(new PasswordExpirationAction(warning.Message, warning.Expires), Done);
                break;
            case RenewalMfaConsumable mfa:
                await ShowRenewalMfaAsync(mfa);
                break;
            case TokenRenewalConsumable renewal:
                ShowTokenRenewal(renewal);
                break;
            default:
                Log.Warn($"Nothing to show for {consumable?.GetType().Name}.");
                break;
        }
    }

    public Task HandleProfileConfigurationChangedAsync(Func<Task> applyProfileConfiguration)
    {
        Show(new ProfileConfigurationUpdateAction("Your administrator has changed your profiles. Apply the change now?", applyProfileConfiguration),
            action => Answer(action, DisplayMessages.InternalError, () => action.Apply().GetAwaiter().GetResult()));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Removes every pending action of the type (or a subtype); all of them (logout) also forgets the reasons given.
    /// </summary>
    public void RemoveRequests(Type userActionType)
    {
        ActionCenter.RemoveRequests(userActionType);
        if (userActionType == typeof(Ui.Interfaces.IUserAction))
        {
            _reasons.Clear();
            _answered.Clear();
        }
    }

    /// <summary>
    /// One remedy or a list of them. Asking for the seed of an OTP goes to the controller, so it runs in the background.
    /// </summary>
    public void ConsumeRemedy(string siteId, string gatewayName, JsonNode remedy)
    {
        var group = Ui.ProviderActions.UserAction.Base64UrlEncode($"{siteId}/{gatewayName}");
        foreach (var node in remedy is JsonArray list ? list.ToList() : [remedy])
        {
            RemedyProperties properties;
            try
            {
                properties = RemedyProperties.Parse(node);
            }
            catch (JsonException e)
            {
                Log.Warn($"Gateway '{gatewayName}' sent a remedy that cannot be read: {e.Message}");
                continue;
            }

            var id = Ui.ProviderActions.UserAction.Base64UrlEncode(properties.LookupKey);
            // A gateway may still ask while the answer is on its way.
            if (ActionCenter.GetUserActionFromId(id) != null || _answered.TryGetValue(id, out var answered) && DateTime.UtcNow - answered < AnsweredGrace)
            {
                continue;
            }

            Log.Info($"Gateway '{gatewayName}' of site '{siteId}' asks for {properties}.");
            _ = Task.Run(() =>
            {
                try
                {
                    ShowRemedy(properties, id, group);
                }
                catch (Exception e)
                {
                    Log.Error($"The remedy {properties.Type} of '{gatewayName}' cannot be asked: {e.Message}");
                }
            });
        }
    }

    /// <summary>
    /// The reasons the user gave, for the gateways' next login: {"reasons": {claimSuffix: reason}}; null without any.
    /// </summary>
    public JsonObject GetRemedyAnswers(string siteId, string gatewayName) => _reasons.IsEmpty
        ? null
        : new JsonObject { ["reasons"] = new JsonObject(_reasons.Select(r => KeyValuePair.Create(r.Key, (JsonNode)r.Value))) };

    private void ShowRemedy(RemedyProperties properties, string id, string group)
    {
        switch (properties.Type)
        {
            case "OtpAuthentication":
                var seed = _controllerApi.Fetcher.InitializeOtpSeed(_tokenProvider.ClaimsToken, properties.ProviderId, null);
                Show(new MfaAction(id, properties.Message ?? seed.Message, group, seed), action => Answer(action, DisplayMessages.InvalidOtp, () =>
                    _tokenProvider.ClaimsToken = _controllerApi.Fetcher.GetOtpAuthenticationClaimsToken(_tokenProvider.ClaimsToken,
                        new OtpRequestInformation(properties, action.Answer(), seed.State, seed.Timeout))));
                break;
            case "Reason":
                Show(new UserPromptAction("reason", id, properties.Message, group, false), action => Answer(action, null, () =>
                    _reasons[properties.ClaimSuffix ?? ""] = string.IsNullOrWhiteSpace(action.Answer)
                        ? throw new ErrorMessageException("Please give a reason.")
                        : action.Answer));
                break;
            case "PasswordAuthentication":
                ShowEnterPassword(properties);
                break;
            default:
                Show(new DisplayMessageAction(id, properties.Message ?? properties.Name, group), Done);
                break;
        }
    }

    /// <summary>
    /// The user proves again who they are, as they signed in: password, certificate (PIN) or external sign-in.
    /// </summary>
    private void ShowEnterPassword(RemedyProperties properties)
    {
        var provider = _identityProvider();
        void EnterPassword(EnterPasswordInfo info) =>
            _tokenProvider.ClaimsToken = _controllerApi.Fetcher.GetEnterPasswordClaimsToken(_tokenProvider.ClaimsToken, info);
        switch (provider)
        {
            case CredentialsProvider:
                Show(new EnterPasswordCredentialsAction(properties), action => Answer(action, DisplayMessages.InvalidPassword, () =>
                {
                    var info = new EnterPasswordInfo(properties, action.Password);
                    action.Password = null;
                    EnterPassword(info);
                }));
                break;
            case CertificateProvider certificate when certificate.SecureCertificate?.PinCached == true:
                Show(new EnterPasswordCertificateAction(properties, () => SignChallenge(certificate, null)), action => Answer(action,
                    DisplayMessages.InvalidPin, () => EnterPassword(new EnterPasswordInfo(properties, signedData: action.CreateSignedDataFunction()))));
                break;
            case CertificateProvider certificate:
                Show(new EnterPasswordCertificatePinAction(properties, pin => SignChallenge(certificate, pin)), action => Answer(action,
                    DisplayMessages.InvalidPin, () => EnterPassword(new EnterPasswordInfo(properties, signedData: action.CreateSignedDataFunction(action.Pin)))));
                break;
            default:
                Show(new EnterPasswordExternalAction(properties), action => RenewExternal(action, provider, () =>
                    EnterPassword(new EnterPasswordInfo(properties, samlToken: (provider as SamlProvider)?.Token, idToken: (provider as OidcProvider)?.IdToken))));
                break;
        }
    }

    /// <summary>
    /// Signs a fresh challenge of the controller with the session's certificate, opened with the PIN (null: the cached one).
    /// </summary>
    private SignedData SignChallenge(CertificateProvider certificate, string pin)
    {
        var challenge = _controllerApi.Fetcher.GetProviderById(certificate.Id)?.Challenge ?? throw new ErrorMessageException(DisplayMessages.LoginFailed);
        using var secret = pin == null ? certificate.SecureCertificate.GetCachedPin() : new SecureBytes(pin);
        certificate.SignChallenge(certificate.SecureCertificate, challenge, secret);
        return certificate.SignedData;
    }

    /// <summary>
    /// Signs in again at the external identity provider (usually in the browser), then does the answer's work.
    /// </summary>
    private void RenewExternal(Ui.ProviderActions.UserAction action, IdentityProvider provider, Action then)
    {
        void Finish()
        {
            try
            {
                Answer(action, DisplayMessages.LoginFailed, then);
            }
            catch (ErrorMessageException)
            {
            }
        }

        var handler = CreateProviderHandler(provider) ?? throw new ErrorMessageException(DisplayMessages.LoginFailed);
        if (handler.RenewToken(Finish, null, false, false))
        {
            Finish();
        }
    }

    private async Task ShowRenewalMfaAsync(RenewalMfaConsumable mfa)
    {
        IOtpSeed seed;
        try
        {
            seed = await Task.Run(() => _controllerApi.InitializeOnBoardingOtpSeed(_identityProvider()));
        }
        catch (Exception e) when (e is HttpException or IOException or FormatException)
        {
            Log.Warn($"The OTP for the renewal cannot be asked: {e.Message}");
            mfa.OnAuthenticationExpired();
            return;
        }

        Show(new MfaAction("renewal-mfa", mfa.OtpMessage ?? seed.Message, RenewalGroup, seed), action => Answer(action, DisplayMessages.InvalidOtp,
            () => mfa.OnNewClaimsToken(_controllerApi.ValidateOnBoardingOtpAsync(_identityProvider(), seed, action.Answer(),
                () => action.Push && !action.WaitingPush).GetAwaiter().GetResult()), mfa.OnCollectiveFailover));
    }

    private void ShowTokenRenewal(TokenRenewalConsumable renewal)
    {
        var provider = _identityProvider();
        var (type, message) = provider switch
        {
            CredentialsProvider c => ("renewCredentials", $"Please enter the password of '{c.Username}' again to stay signed in."),
            CertificateProvider => ("renewCertificate", "Please confirm your certificate to stay signed in."),
            _ => ("renewExternal", "Please sign in again to stay signed in.")
        };
        Show(new UserPromptAction(type, type, message, RenewalGroup, false), action =>
        {
            switch (provider)
            {
                case CredentialsProvider credentials:
                    Answer(action, DisplayMessages.InvalidPassword, () =>
                    {
                        credentials.SetCredentials(credentials.Username, new SecureBytes(action.Answer));
                        renewal.OnTokenRenewed();
                    });
                    break;
                case CertificateProvider certificate:
                    Answer(action, DisplayMessages.InvalidPin, () =>
                    {
                        SignChallenge(certificate, action.Answer);
                        renewal.OnTokenRenewed();
                    });
                    break;
                default:
                    RenewExternal(action, provider, renewal.OnTokenRenewed);
                    break;
            }
        });
    }

    /// <summary>
    /// Shows the action (replacing a pending one with its id); onAnswer runs when the UI answers.
    /// </summary>
    private void Show<T>(T action, Action<T> onAnswer) where T : Ui.ProviderActions.UserAction
    {
        if (ActionCenter.GetUserActionFromId(action.Id) is { } pending)
        {
            ActionCenter.RemoveRequest(pending, false);
        }

        action.OnUserInput += () => onAnswer(action);
        ActionCenter.RequestNewInput(action);
    }

    private void Done(Ui.ProviderActions.UserAction action)
    {
        _answered[action.Id] = DateTime.UtcNow;
        ActionCenter.RemoveRequest(action, true);
    }

    /// <summary>
    /// Does the answer's work, then the action goes. A failure stays on the action and is thrown to the UI's call; a
    /// push approval is waited for in the background.
    /// </summary>
    private void Answer(Ui.ProviderActions.UserAction action, string refused, Action work, Action onConnectionError = null)
    {
        if (action is not MfaAction { WaitingPush: true } mfa)
        {
            Run(action, refused, work, onConnectionError);
            return;
        }

        ActionCenter.RequestNewInput(action);
        _ = Task.Run(() =>
        {
            try
            {
                Run(action, refused, work, onConnectionError);
            }
            catch (ErrorMessageException)
            {
            }
            finally
            {
                mfa.WaitingPush = false;
                ActionCenter.SendCurrentState();
            }
        });
    }

    private void Run(Ui.ProviderActions.UserAction action, string refused, Action work, Action onConnectionError)
    {
        try
        {
            work();
            action.ErrorMessage = null;
            Done(action);
        }
        catch (OtpCanceledException)
        {
            ActionCenter.RequestNewInput(action);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            Log.Warn($"The answer to '{action.Type}' failed: {e.Message}");
            if (e is IOException or IOErrorMessageException)
            {
                onConnectionError?.Invoke();
            }

            action.ErrorMessage = new ErrorMessage(e switch
            {
                HttpUnauthorizedException or CryptographicException => refused,
                ErrorMessageException m => m.Message,
                IOException => DisplayMessages.ControllerConnectionError,
                _ => DisplayMessages.InternalError
            });
            ActionCenter.RequestNewInput(action);
            throw new ErrorMessageException(action.ErrorMessage.Message);
        }
    }
}
