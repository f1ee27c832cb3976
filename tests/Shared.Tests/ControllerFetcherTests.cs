/*
 * Tests ControllerFetcher's identity-provider lookups against a fake IRestFetcher, which records
 * the last location it was asked for and either returns or throws a preset answer. Because Answer
 * can be swapped between calls, one fetcher is driven through success, not-found and other
 * failures in turn. A lookup by name escapes the name into the path and turns not-found into null
 * while letting unauthorized through. A lookup by id gives null for both a network IOException and
 * not-found.
 */
using System;
using System.IO;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Http.Exceptions;

namespace Shared.Tests;

public class ControllerFetcherTests
{
    [Fact]
    public void ProviderLookupEscapesNameAndMapsNotFoundToNull()
    {
        var provider = new ProviderNameObject { RedirectUrl = "r" };
        var rest = new FakeRestFetcher(provider);
        var fetcher = new ControllerFetcher(rest, "controller.test");

        // The name "a b/c?" must arrive as a%20b%2Fc%3F, so the space, slash and question mark are
        // escaped and cannot split the path or start a query.
        Assert.Same(provider, fetcher.GetProviderByName("a b/c?"));
        Assert.Equal("GET:/identity-providers/a%20b%2Fc%3F", rest.Location);

        // Not-found becomes null, but unauthorized still throws, so only not-found is folded into
        // a null result.
        rest.Answer = new HttpNotFoundException("none");
        Assert.Null(fetcher.GetProviderByName("x"));
        rest.Answer = new HttpUnauthorizedException("no");
        Assert.Throws<HttpUnauthorizedException>(() => fetcher.GetProviderByName("x"));
    }

    [Fact]
    public void ProviderByIdMapsNotFoundAndNetworkErrorsToNull()
    {
        var id = Guid.NewGuid();
        // The first answer is an IOException, which the by-id lookup is also expected to turn into
        // null.
        var rest = new FakeRestFetcher(new IOException("down"));
        var fetcher = new ControllerFetcher(rest, "controller.test");

        Assert.Null(fetcher.GetProviderById(id));
        Assert.Equal($"GET:/identity-providers/by-id/{id}", rest.Location);
        rest.Answer = new HttpNotFoundException("none");
        Assert.Null(fetcher.GetProviderById(id));
    }

    private class FakeRestFetcher(object answer) : IRestFetcher
    {
        public object Answer { get; set; } = answer;

        public string Location { get; private set; }

        public TOut Fetch<TOut, TIn>(string location, TIn data, AuthorizationHeader header, int extraTimeout) where TOut : new()
        {
            Location = location;
            // An exception answer is thrown as-is, so the fetcher's catch clauses see its real
            // type; any other answer is cast to TOut, and an answer of the wrong type fails with
            // InvalidCastException.
            return Answer is Exception e ? throw e : (TOut)Answer;
        }

        /// <summary>
        /// Connection and upload members do nothing, because these tests only go through Fetch.
        /// </summary>
        public void Connect() { }

        public void ResetConnection() { }

        public void Upload(string location, string filePath, AuthorizationHeader header) { }

        public void Dispose() { }
    }
}
