/*
 * Resolves a host and blocks until done, asking for any address family when the OS supports IPv6
 * and otherwise IPv4 only.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Shared.Utility.Url;
public static class DNSLookup
{
    public static void Resolve(string host, int timeout, out IPHostEntry entry)
    {
        // use DNS (also IPv6)
        var hostEntryTask = Dns.GetHostEntryAsync(host, Socket.OSSupportsIPv6 ? AddressFamily.Unspecified : AddressFamily.InterNetwork, default);

        // The timeout is in seconds, e.g. 10 waits 10000 ms; when it expires, an IOException is
        // thrown.
        if (!hostEntryTask.Wait(timeout * 1000))
        {
            throw new IOException("Timeout when looking up '" + host + "'.");
        }

        // A failed lookup surfaces here wrapped in an AggregateException.
        entry = hostEntryTask.Result;
    }
}
