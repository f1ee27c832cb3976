/*
 * Splits a comma-separated key=value string into an ordered list of pairs, keeping repeated keys.
 * GetCns keeps only the values whose key is exactly "CN", compared case-sensitively. Null or empty
 * input gives an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Shared.Utility;

public static class DistinguishedNameParsing
{
    public static List<string> GetCns(string dn)
    {
        return ParseDistinguishedName(dn).Where(pair => pair.Key == "CN").Select(pair => pair.Value).ToList();
    }

    /// <summary>
    /// Takes a custom string from Active Directory (usually about idp settings) returned as a distinguished name of type (key=value,key1=value2)
    /// </summary>
    /// <param name="input"></param>
    public static List<KeyValuePair<string, string>> ParseDistinguishedName(string input)
    {
        if (String.IsNullOrEmpty(input))
        {
            return new List<KeyValuePair<string, string>>();
        }
        int index = 0;
        string key = "";
        // Start index of the key or value currently being scanned.
        int keyStart = 0;

        var parsed = new List<KeyValuePair<string, string>>();

        while (index < input.Length)
        {
            char c = input[index++];

            // The backslash and the escaped character both stay in the result, e.g. "CN=a\,b"
            // gives the value "a\,b" rather than "a,b".
            if (c == '\\')
            {
                // Skip the next character since it's escaped
                index++;
                continue;
            }

            if (c == '=')
            {
                // index already points past '=', so the size leaves it out; e.g. for "CN=x,OU=y",
                // '=' at position 2 gives key input[0..2] = "CN".
                int size = index - keyStart - 1;
                key = input[keyStart..(keyStart + size)];
                keyStart = index;
                continue;
            }

            if (c == ',')
            {
                int size = index - keyStart - 1;
                var value = input[keyStart..(keyStart + size)];
                parsed.Add(new KeyValuePair<string, string>(key, value));
                keyStart = index;
                continue;
            }
        }

        // The final value has no trailing comma, so it runs to the end; in the example above it is
        // "y". Input with no '=' at all yields one pair with an empty key.
        var lastValue = input.Substring(keyStart);

        parsed.Add(new KeyValuePair<string, string>(key, lastValue));

        return parsed;
    }
}
