/*
 * Tests two URL helpers. UrlLookup.Lookup resolves a URI's host, returns a copy of the URI with
 * the host replaced by an address, and gives the resolved addresses as an out value.
 * EvsatixUrlValidator.IsSafeUrl accepts or rejects evsatix URLs, given as strings or as Uri
 * objects.
 */
using System;
using System.Net;
using Shared.Utility.Url;

namespace Shared.Tests;

public class UrlTests
{
    [Fact]
    public void UrlLookupReplacesHostWithAddress()
    {
        // The localhost host is expected to be replaced by a loopback address, while path, query
        // and port are carried over unchanged.
        var uri = UrlLookup.Lookup(new Uri("https://localhost:8443/path?q=1"), out var ips);

        // An IPv6 host appears in brackets, for example "[::1]", so the brackets are trimmed
        // before parsing.
        Assert.True(IPAddress.IsLoopback(IPAddress.Parse(uri.Host.Trim('[', ']'))));
        Assert.Equal(("/path", "?q=1", 8443), (uri.AbsolutePath, uri.Query, uri.Port));
        Assert.Contains(ips, IPAddress.IsLoopback);
    }

    [Fact]
    public void UrlLookupKeepsIpLiteralAndReturnsNullOnFailure()
    {
        var uri = UrlLookup.Lookup(new Uri("http://127.0.0.1:81/"), out var ips);

        Assert.Equal("127.0.0.1", uri.Host);
        Assert.Equal([IPAddress.Loopback], ips);
        // A null URI gives a null result and sets the out addresses to null.
        Assert.Null(UrlLookup.Lookup(null, out ips));
        Assert.Null(ips);
    }

    /// <summary>
    /// The accepted cases use only plain path characters, a port, or a query without quotes. User
    /// info, a fragment, encoded slash, backslash or dot sequences, angle brackets, an encoded
    /// quote, a tab, non-URLs, empty input and null are all expected to be rejected.
    /// </summary>
    [Theory]
    [InlineData("evsatix://controller.example:8443/eyJuYW1lIjoiUCJ9", true)]
    [InlineData("evsatix://host/abc-DEF_1.~=", true)]
    [InlineData("evsatix://host/disconnect/?logout=true", true)]
    [InlineData("evsatix://user:pw@host/abc", false)]
    [InlineData("evsatix://host/abc#frag", false)]
    [InlineData("evsatix://host/a%2Fb", false)]
    [InlineData("evsatix://host/a%5Cb", false)]
    [InlineData("evsatix://host/abc/%2E%2E%2F", false)]
    [InlineData("evsatix://host/<script>", false)]
    [InlineData("evsatix://host/abc?x=%22", false)]
    [InlineData("evsatix://host/a\tb", false)]
    [InlineData("not a url", false)]
    [InlineData("", false)]
    [InlineData(null, false)]
    public void EvsatixUrlValidatorAcceptsOnlySafeUrls(string? url, bool safe)
    {
        Assert.Equal(safe, EvsatixUrlValidator.IsSafeUrl(url));
    }

    [Fact]
    public void EvsatixUrlValidatorLimitsLength()
    {
        // The validator caps length: a 2049-character path is rejected and a 1000-character path
        // is accepted.
        Assert.False(EvsatixUrlValidator.IsSafeUrl("evsatix://host/" + new string('a', 2049)));
        Assert.False(EvsatixUrlValidator.IsSafeUrl((Uri)null));
        Assert.True(EvsatixUrlValidator.IsSafeUrl(new Uri("evsatix://host/" + new string('a', 1000))));
    }
}
