/*
 * Fixed English texts that the client shows the user. Each one is a static get-only property
 * returning a literal, so the texts cannot be replaced at run time and do not depend on the UI
 * culture set by I18NHelper.
 */
namespace Shared.Client.Resources;

/// <summary>
/// The messages the client shows to the user.
/// </summary>
public static class DisplayMessages
{
    public static string ApiIncompatibleError => "The client version is not compatible with the controller. Please update the client.";

    public static string ControllerConnectionError => "Could not connect to the controller. Please check your network connection.";

    public static string InternalError => "An internal error occurred. Please try again.";

    public static string InvalidCertificateError => "The controller certificate is not valid for this profile.";

    public static string InvalidClaimsToken => "The session is no longer valid. Please sign in again.";

    /// <summary>
    /// IdentityProvider.CreateDefaultProviderFromContract throws this text for a provider type the
    /// client does not know, so it reaches the user for an unsupported type as well as for a
    /// provider that was not found.
    /// </summary>
    public static string InvalidIdentityProvider => "The identity provider of this profile was not found on the controller.";

    public static string InvalidOtp => "The one-time password is not valid.";

    public static string InvalidPin => "The PIN is not valid.";

    public static string InvalidPassword => "The password is not valid.";

    public static string LicenseError => "The controller has no valid license.";

    public static string LoginFailed => "Sign in failed.";

    public static string NoEntitlementToken => "You are not entitled to any site.";

    public static string NotAController => "The address does not belong to a controller.";

    public static string OnBoardingFailedError => "Two-factor on-boarding failed.";

    public static string PleaseContactYourAdministrator => "Please contact your administrator.";

    public static string ProcessFailedToStart => "The process failed to start.";
}
