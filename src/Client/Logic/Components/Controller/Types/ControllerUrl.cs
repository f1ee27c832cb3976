using System;

namespace Shared.Client.Logic.Components.Controller.Types;

/// <summary>
/// The HTTPS address of a controller, from "host", "host:port" or a full https URL.
/// </summary>
public class ControllerUrl
{
    public ControllerUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            throw new ArgumentException("A controller URL is required.", nameof(url));
        }

        string text = url.Contains("://") ? url : "https://" + url;
        if (!Uri.TryCreate(text, UriKind.Absolute, out Uri uri) || uri.Scheme != Uri.UriSchemeHttps || string.IsNullOrEmpty(uri.Host))
        {
            throw new ArgumentException($"'{url}' is not a controller address.", nameof(url));
        }

        Url = new UriBuilder(uri.Scheme, uri.Host, uri.Port).Uri;
    }

    public Uri Url { get; }

    /// <summary>
    /// "host:port" (the port only when it is not 443).
    /// </summary>
    public string Authority => Url.IsDefaultPort ? Url.Host : $"{Url.Host}:{Url.Port}";

    public override string ToString() => Url.ToString();

    public override bool Equals(object obj) => obj is ControllerUrl other && other.Url == Url;

    public override int GetHashCode() => Url.GetHashCode();
}
