/*
 * Converts the controller's OTP initialization response into an IOtpSeed. The concrete seed type
 * is chosen from the response's Type string, and the kind received is logged.
 */
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Controller;

internal static class OtpSeedContractExtension
{
    internal static IOtpSeed ToSeed(this OtpInitializationResponseContract otpInitializationResponseContract)
    {
        // Matching is exact and case-sensitive. Any other value, including null, yields NoSeed.
        switch (otpInitializationResponseContract.Type)
        {
            case "Secret":
                Log.Info("New OTP Secret is received.");
                // The null-forgiving operators assume the controller sends these fields for this
                // type; nothing here checks them.
                return new SecretOtp(otpInitializationResponseContract.Secret!, otpInitializationResponseContract.Barcode!, otpInitializationResponseContract.OtpAuthUrl!, otpInitializationResponseContract.InputType);
            case "RadiusChallenge":
                Log.Info($"Radius Challenge received. Message: {otpInitializationResponseContract.ResponseMessage}");
                return new RadiusChallenge(otpInitializationResponseContract.ResponseMessage!, otpInitializationResponseContract.State!, otpInitializationResponseContract.Timeout, otpInitializationResponseContract.InputType);
            case "Push":
                Log.Info("Push OTP received.");
                // SendPassword is compared with true so that a missing value counts as false.
                // IsRegistrationFlow is handled the same way below.
                return new PushOtp(otpInitializationResponseContract.SendPassword == true, otpInitializationResponseContract.Timeout);
            case "Fido2":
                Log.Info("FIDO2 OTP received.");
                return new FIDO2Otp(otpInitializationResponseContract.Challenge!, otpInitializationResponseContract.IsRegistrationFlow == true);
            default:
                Log.Info("OTP seed is already initialized for this user.");
                return new NoSeed(otpInitializationResponseContract.InputType);
        }
    }
}
