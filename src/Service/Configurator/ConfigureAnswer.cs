namespace Shared.Service.Configurator;

/// <summary>
/// The one-line answer to a headless command, and what the connection must do next.
/// </summary>
public class ConfigureAnswer(string text, bool configurationChanged = false, bool statusRequested = false,
    string profileUrl = null)
{
    public string Text { get; } = text;

    /// <summary>
    /// A profile URL that parsed, to be added and selected as a UI's setMimeUrl would.
    /// </summary>
    public string ProfileUrl { get; } = profileUrl;

    /// <summary>
    /// The profile or credentials changed, so pending login actions may now be answerable.
    /// </summary>
    public bool ConfigurationChanged { get; } = configurationChanged;

    /// <summary>
    /// The session's status is to be appended to the text.
    /// </summary>
    public bool StatusRequested { get; } = statusRequested;

    public static ConfigureAnswer Error(string message) => new($"{ConfigureParser.ErrorPrefix} {message}");
}
