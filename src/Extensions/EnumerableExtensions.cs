/*
 * Formats sequences as bracketed lists for logs and matches DNS suffixes against one trusted
 * suffix after normalising both sides.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Debug;

namespace Shared.Extensions;

public static class EnumerableExtensions
{
    public static string ToArrayString<T>(this IEnumerable<T> items)
    {
        return items == null ? "null" : "[" + string.Join(", ", items) + "]";
    }

    public static string ToQuotedArrayString(this IEnumerable<string> items)
    {
        return items == null ? "null" : "[" + string.Join(", ", items.Select(item => $"'{item}'")) + "]";
    }

    /// <summary>
    /// True when one of the DNS suffixes equals the trusted suffix, ignoring case and a trailing dot.
    /// </summary>
    public static bool ContainsMatchingDnsSuffix(this IEnumerable<string> dnsSuffixes, string trustedDnsSuffix, bool logWhatYouFind)
    {
        // Trims whitespace, then every trailing dot, so " corp.example.. " becomes "corp.example";
        // a null or blank trusted suffix never matches.
        var trusted = trustedDnsSuffix?.Trim().TrimEnd('.');
        if (string.IsNullOrEmpty(trusted))
        {
            return false;
        }

        // Materialised once so the log line and the match walk the same items; a null sequence
        // counts as empty.
        var suffixes = dnsSuffixes?.ToList() ?? [];
        if (logWhatYouFind)
        {
            Log.Info($"DNS suffixes found: {suffixes.ToQuotedArrayString()}, trusted: '{trusted}'.");
        }
        // Each suffix is normalised the same way; null entries give null and never equal the
        // non-empty trusted value.
        return suffixes.Any(suffix => string.Equals(suffix?.Trim().TrimEnd('.'), trusted, StringComparison.OrdinalIgnoreCase));
    }
}
