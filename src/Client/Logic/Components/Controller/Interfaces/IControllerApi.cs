/*
 * Declares the controller operations a client needs: setup with the controller address and CA
 * certificate, migration to the next CA certificate, identity provider lookup by name, and claims
 * token, entitlement token and VPN certificate updates. It also covers on-boarding OTP seeding and
 * validation, and clean-up. It extends ICaCertificateFetcher, so every implementation is also
 * usable wherever a CA certificate fetcher is expected.
 */
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Controller.Interfaces;

public interface IControllerApi : ICaCertificateFetcher
{
    bool IsInitialized { get; }

    void Initialize(ControllerUrl controllerUrl, string caCertificate);

    bool MigrateNextCaCertificate();

    ProviderNameObject FetchIdentityProviderByName(string name);

    Task<PostAuthenticationResponse> UpdateClaimsTokenAsync(IdentityProvider identityProvider);

    Task<PostAuthenticationResponse> ValidateOnBoardingOtpAsync(IdentityProvider identityProvider, IOtpSeed onBoardingOtpSeed, string otp, Func<bool> isCanceled);

    AuthorizationData UpdateEntitlementTokens();

    bool UpdateVpnCertificate();

    IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider identityProvider);

    void CleanUp();
}
