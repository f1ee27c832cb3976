using Shared.Client.Logic.Components.Controller.Types;

namespace Shared.Client.Logic.Provider.Interfaces;

public interface ICertificateProvider
{
    string CaCertificate { get; }

    string VpnCertificate { get; }

    CertificationForceUpdate CertificationForceUpdate { get; set; }

    void CleanLoginTokens();

    string RetrieveCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher, Shared.Client.App.Interfaces.ISecureStorage storage, bool throwIfNotStoredInSystem);
}
