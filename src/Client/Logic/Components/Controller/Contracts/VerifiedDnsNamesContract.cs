/*
 * Lists of DNS names and hashes plus an expiration time; both lists start empty rather than null.
 */
using System.Collections.Generic;

namespace Shared.Client.Logic.Components.Controller.Contracts;

public class VerifiedDnsNamesContract
{
    public System.DateTime Expiration { get; set; }

    public List<string> Names { get; set; } = new();

    public List<string> Hashes { get; set; } = new();
}
