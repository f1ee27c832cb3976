/*
 * Turns one text line from a headless client into a ConfigureAnswer. The username and password
 * commands validate their argument and store it in the configurator manager. The profile command
 * only parses the URL and returns it in the answer, leaving the caller to add it to the setup. The
 * status command reports what is configured. Successful changes set ConfigurationChanged so the
 * connection retries pending sign-ins, and status sets StatusRequested so the session's status is
 * appended.
 */
using System.Linq;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Setup;
using Shared.Cryptography;
using Shared.Debug;

namespace Shared.Service.Configurator;

/// <summary>
/// Applies the line commands of a headless client. Each line is "command [argument]"; the command
/// is case-insensitive, the argument is the rest of the line after the first whitespace (kept
/// as typed for the password, trimmed otherwise).
/// Every line gets one answer line starting with "OK" or "ERROR".
/// </summary>
public class ConfigureParser
{
    public const string OkPrefix = "OK";
    public const string ErrorPrefix = "ERROR";
    public const string ProfileCommand = "profile";
    public const string UsernameCommand = "username";
    public const string PasswordCommand = "password";
    public const string StatusCommand = "status";

    private readonly IConfiguratorManager _configuratorManager;
    private readonly Setup _setup;

    public ConfigureParser(IConfiguratorManager configuratorManager, Setup setup)
    {
        _configuratorManager = configuratorManager;
        _setup = setup;
    }

    public ConfigureAnswer Parse(string line)
    {
        // Leading whitespace and the line ending are removed, but trailing spaces stay so that a
        // password ending in spaces survives; a null line becomes empty.
        line = line?.TrimStart().TrimEnd('\r', '\n') ?? "";
        // A line of only whitespace is refused before splitting.
        if (line.Trim().Length == 0)
        {
            return ConfigureAnswer.Error("empty command");
        }

        // The line splits at the first space or tab, so "PASSWORD  a b " gives the command
        // "password" and the argument " a b ".
        int split = line.IndexOfAny([' ', '\t']);
        string command = (split < 0 ? line : line[..split]).ToLowerInvariant();
        string argument = split < 0 ? "" : line[(split + 1)..];

        switch (command)
        {
            case ProfileCommand:
                return SetProfile(argument.Trim());
            case UsernameCommand:
                return SetUsername(argument.Trim());
            case PasswordCommand:
                // Passed untrimmed, so "password " (one space) gives an empty argument and is
                // refused, while "password  " (two spaces) sets a one-space password.
                return SetPassword(argument);
            case StatusCommand:
                // The argument is trimmed before the check, so "status" followed by trailing
                // spaces is still accepted.
                return argument.Trim().Length == 0
                    ? new ConfigureAnswer($"{OkPrefix} {ConfigurationStatus()}", statusRequested: true)
                    : ConfigureAnswer.Error("status takes no argument");
            default:
                return ConfigureAnswer.Error(
                    $"unknown command; commands: {ProfileCommand} <url>, {UsernameCommand} <name>, {PasswordCommand} <password>, {StatusCommand}");
        }
    }

    private ConfigureAnswer SetProfile(string url)
    {
        if (!Profile.TryParse(url, out var profile, out var error))
        {
            // The error text comes from Profile.TryParse and is sent back unchanged after the
            // ERROR prefix.
            return ConfigureAnswer.Error(error);
        }

        Log.Info($"Headless client set {profile.ToLogString()}");
        // The trimmed URL goes back in the answer; the connection then adds and selects it through
        // ServiceUiHandler.SetProfileUrl.
        return new ConfigureAnswer($"{OkPrefix} profile set: {profile.Name}", configurationChanged: true, profileUrl: url);
    }

    private ConfigureAnswer SetUsername(string username)
    {
        if (username.Length == 0)
        {
            return ConfigureAnswer.Error("username must not be empty");
        }

        // With ConfiguratorManager, this also drops the cached credentials, so pending sign-ins
        // can be answered again.
        _configuratorManager.Username = username;
        Log.Info($"Headless client set the username '{username}'");
        return new ConfigureAnswer($"{OkPrefix} username set", configurationChanged: true);
    }

    private ConfigureAnswer SetPassword(string password)
    {
        if (password.Length == 0)
        {
            return ConfigureAnswer.Error("password must not be empty");
        }

        // Ownership of the SecureBytes passes to the manager, and ConfiguratorManager disposes the
        // previous password.
        _configuratorManager.SetPassword(new SecureBytes(password));
        Log.Info("Headless client set the password");
        return new ConfigureAnswer($"{OkPrefix} password set", configurationChanged: true);
    }

    private string ConfigurationStatus()
    {
        // An unset or empty username is shown as "-".
        string username = string.IsNullOrEmpty(_configuratorManager.Username) ? "-" : _configuratorManager.Username;
        string password = _configuratorManager.HasPassword ? "set" : "unset";
        // The names come from the setup, so a profile appears here only after the connection has
        // added it.
        var profiles = _setup.Profiles.Select(p => p.Name).ToList();
        string profileNames = profiles.Count == 0 ? "-" : string.Join(",", profiles);
        return $"profiles={profileNames} username={username} password={password}";
    }
}
