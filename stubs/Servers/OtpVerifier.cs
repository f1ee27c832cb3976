// Stand-in controller: the second factor of its users (setting "mfa"): TOTP codes from their secret, push approvals it
// grants by itself after pushApprovalSeconds, and FIDO2 security keys (the key is registered with the first signed
// challenge, later challenges are checked with it).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Servers.Settings;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Servers;

public class OtpVerifier(ControllerSettings settings)
{
    private readonly ConcurrentDictionary<string, string> _challenges = new();
    private readonly ConcurrentDictionary<string, byte[]> _keys = new();

    /// <summary>
    /// What the client is told before it asks for the OTP; null when the user has no second factor.
    /// </summary>
    public OtpInitializationResponseContract Seed(UserSettings user, bool onBoarding) => user.Mfa switch
    {
        "push" => new() { Type = "Push", Timeout = settings.PushApprovalSeconds + 10 },
        "fido2" => new()
        {
            Type = "Fido2",
            Challenge = _challenges[user.Username] = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)),
            IsRegistrationFlow = !_keys.ContainsKey(user.Username)
        },
        _ when string.IsNullOrEmpty(user.OtpSecret) => null,
        _ when onBoarding => new()
        {
            Type = "Secret",
            Secret = user.OtpSecret,
            OtpAuthUrl = $"otpauth://totp/{Uri.EscapeDataString(settings.ProfileName)}:{Uri.EscapeDataString(user.Username)}?secret={user.OtpSecret}",
            InputType = "Numeric"
        },
        _ => new() { InputType = "Numeric" }
    };

    public async Task<bool> CheckAsync(UserSettings user, string otp)
    {
        switch (user.Mfa)
        {
            case "push" when otp == "push":
                Console.WriteLine($"[controller] push to '{user.Username}': approving in {settings.PushApprovalSeconds} s");
                await Task.Delay(TimeSpan.FromSeconds(settings.PushApprovalSeconds));
                return true;
            case "push":
                return false;
            case "fido2":
                return CheckSecurityKey(user.Username, otp);
            default:
                return Totp.Check(user.OtpSecret, otp);
        }
    }

    private bool CheckSecurityKey(string username, string otp)
    {
        if (!_challenges.TryRemove(username, out string challenge))
        {
            return false;
        }

        try
        {
            JsonNode answer = JsonNode.Parse(Convert.FromBase64String(otp ?? ""))!;
            byte[] key = _keys.TryGetValue(username, out byte[] registered) ? registered : Convert.FromBase64String(answer["publicKey"]!.ToString());
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(key, out _);
            if (!ecdsa.VerifyData(Encoding.UTF8.GetBytes(challenge), Convert.FromBase64String(answer["signature"]!.ToString()), HashAlgorithmName.SHA256))
            {
                return false;
            }

            Console.WriteLine($"[controller] security key of '{username}' {(registered == null ? "registered" : "checked")}");
            return _keys.TryAdd(username, key) || registered != null;
        }
        catch (Exception e) when (e is FormatException or JsonException or CryptographicException or NullReferenceException)
        {
            return false;
        }
    }
}
