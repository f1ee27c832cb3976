using System;
using System.Net;
using Shared.Extensions;
using System.Linq;

namespace Shared.Utility.Url;

public static class UrlLookup
{
    /// <summary>
    /// Resolves an url domains to ip's. Useful when setting the WindowDenyFilter which only accepts ip values for allowed endpoints
    /// </summary>
    /// <param name="url"></param>
    /// <returns></returns>
    public static Uri Lookup(Uri url, out IPAddress[] ips)
    {
        ips = null;
        try
        {
            var host = url.Host;

            Debug.Log.Info("Resolving hostname '" + host + "'");

            if (IPAddress.TryParse(host, out IPAddress parsedIp))
            {
                ips = new IPAddress[] { parsedIp };
            }
            else
            {
                // Allows 10 seconds for the lookup.
                DNSLookup.Resolve(host, 10, out var entry);
                // Only the first address goes into the Uri, and its family depends on resolver
                // order. An empty list throws here and the method returns null.
                host = entry.AddressList[0].ToString();
                ips = entry.AddressList;

                Debug.Log.Info($"Resolved IPs: {ips.ToArrayString()}");
            }

            return new UriBuilder(url)
            {
                Host = host
            }.Uri;

        }
        catch (AggregateException e)
        {
            Debug.Log.Warn("Lookup of '" + url?.Host + "' failed: " + e.InnerException?.Message);
        }
        catch (Exception e)
        {
            Debug.Log.Warn("Lookup of '" + url?.Host + "' failed: " + e.Message);
        }

        return null;
    }

    /// <summary>
    /// Resolves an url domains to ip's. Useful when setting the WindowDenyFilter which only accepts ip values for allowed endpoints
    /// </summary>
    /// <param name="url"></param>
    /// <returns></returns>
    public static Uri Lookup(Uri url)
    {
        return Lookup(url, out _);
    }
}
