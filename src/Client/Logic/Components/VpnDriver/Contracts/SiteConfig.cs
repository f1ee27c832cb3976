namespace Shared.Client.Logic.Components.VpnDriver.Contracts;

public class SiteConfig
{
    public string ClientCertificateP12 { get; }

    public string CaCert { get; }
}
