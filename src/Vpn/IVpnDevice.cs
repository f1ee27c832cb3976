using Shared.Client.Logic.Components.VpnDriver.Contracts;

namespace Shared.Vpn;

/// <summary>
/// The device a VPN driver deploys on: it opens a tunnel per site and carries the control channel messages.
/// </summary>
public interface IVpnDevice
{
    string Ip4 { get; }

    string Ip6 { get; }

    void Connect();

    void Deploy(string deploymentJson, string p12, string ca);

    void SendToServer(VpnDriverControlChannelMessageContract contract);

    void Restart();

    void Logout(bool undeploy = true);
}
