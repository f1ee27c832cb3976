using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Shared.Utility.Url;

/// <summary>
/// Validation for payload of evsatix protocol. Only allow characters which cannot be used for parenthesis and breakout.
/// </summary>
public static class EvsatixUrlValidator
{
    /// <summary>
    /// Checked against the whole string before parsing. MaxPayloadLength caps each path segment
    /// through the regex quantifier.
    /// </summary>
    private const int MaxUrlLength = 2048;
    private const int MaxPayloadLength = 2048;

    // limited to expected payload sizes rather than "infinite", to force attackers to needing serverside control to escape the length
    static readonly Regex SafeToken = new(@$"^[A-Za-z0-9._~=-]{{1,{MaxPayloadLength}}}$", RegexOptions.Compiled);

    public static bool IsSafeUrl(Uri uri)
    {
        return uri is not null && IsSafeUrl(uri.ToString());
    }

    public static bool IsSafeUrl(string url)
    {
        // Any exception counts as rejection.
        try
        {
            return IsSafeUrlBase(url);
        }
        catch
        {
            Debug.Log.Warn("Rejected unsafe evsatix url payload");
            return false;
        }
    }

    private static bool IsSafeUrlBase(string input)
    {
        if (string.IsNullOrWhiteSpace(input) || input.Length > MaxUrlLength)
            return false;

        // Control characters anywhere in the string are refused before Uri parsing.
        if (input.Any(char.IsControl))
            return false;

        if (!Uri.TryCreate(input, UriKind.Absolute, out var uri))
            return false;

        // No userinfo
        if (!string.IsNullOrEmpty(uri.UserInfo))
            return false;

        // No fragment
        if (!string.IsNullOrEmpty(uri.Fragment))
            return false;

        // Segments are the path tokens after "evsatix://"
        // Check each segment separately and if there are path-traversal, double slashes etc.
        foreach (var seg in uri.Segments)
        {
            // Segments are decoded before checking, so an encoded %2F or %5C is seen as the
            // decoded character.
            var raw = Uri.UnescapeDataString(seg); // raw decoded segment like "disconnect?logout=..."
            // Skip Uri.Segments root-only segment ("/")
            if (raw == "/")
                continue;

            // Reject attempts to have path separators or parent markers inside a segment
            // e.g. segment contains '/' or '\' or ".."
            var slashIndex = raw.IndexOf('/');
            // A segment may contain only a single trailing '/': "disconnect/" passes, but "a/b"
            // decoded from "a%2Fb" fails.
            if (slashIndex >= 0)
            {
                // explicit reject if trailing slash or more than one consecutive separator
                if (slashIndex != raw.Length - 1 || raw.LastIndexOf('/') != slashIndex)
                {
                    return false;
                }
            }

            var candidate = raw.Trim('/');
            if (candidate.Length == 0)
                continue;

            if (candidate == ".." || !SafeToken.IsMatch(candidate))
                return false;
        }

        // query can be empty or something but at the end
        if (string.IsNullOrEmpty(uri.Query))
            return true;

        // make sure it doesn't contain characters
        return Uri.UnescapeDataString(uri.Query).IndexOfAny(new[] { '\'', '"', '\\', '<', '>' }) < 0;
    }
}
