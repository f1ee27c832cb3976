using System;

namespace Shared.Vpn;

/// <summary>
/// One gateway of a deployed site. The Apps*/DeadAt fields are health state kept while connected; equality covers only
/// the configured fields.
/// </summary>
public class VpnGateway : IEquatable<VpnGateway>
{
    public string Id { get; set; }

    public string Hostname { get; set; }

    public int Port { get; set; }

    public string Protocol { get; set; }

    public int Weight { get; set; }

    public uint AppsTotal { get; set; }

    public uint AppsUnhealthy { get; set; }

    public DateTime AppsHealthTime { get; set; }

    public DateTime DeadAt { get; set; }

    public bool Equals(VpnGateway other) =>
        other is not null && Id == other.Id && Hostname == other.Hostname && Port == other.Port && Protocol == other.Protocol &&
        Weight == other.Weight;

    public override bool Equals(object obj) => Equals(obj as VpnGateway);

    public override int GetHashCode() => HashCode.Combine(Id, Hostname, Port, Protocol, Weight);
}
