/*
 * Holds the certificate list, the chosen certificate and the PIN state for a certificate login,
 * and submits the action as it stands when answered from the configuration manager.
 */
using System.Collections.Generic;
using System.Security;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;
public class CertificateLoginAction : AuthenticationLoginAction
{
    public List<SecureCertificate> Certificates { get; set; }
    public SecureCertificate SelectedCertificate { get; set; }
    public bool UsePinCaching { get; set; }
    public SecureString Pin { get; set; }
    public bool ShowPinUi { get; set; }
    public bool CancelPinUi { get; set; }
    public bool CleanPin { get; set; }
    public bool Refresh { get; set; }

    /// <summary>
    /// Selects the certificate whose Id equals the thumbprint; a null list or no match leaves
    /// SelectedCertificate null. CleanPin is only ever set to true here: switching from id A to B
    /// sets it, while choosing A again after A does not.
    /// </summary>
    public void SetCertificateThumbprint(string certificateThumbprint)
    {
        string previousCertificateId = SelectedCertificate?.Id;
        SelectedCertificate = Certificates?.Find(cert => cert.Id == certificateThumbprint);
        if (previousCertificateId != SelectedCertificate?.Id)
        {
            CleanPin = true;
        }
    }

    /// <summary>
    /// Drops any entered PIN and flags the PIN prompt as cancelled.
    /// </summary>
    public void SetCancelPin()
    {
        Pin = null;
        CancelPinUi = true;
    }

    public override void ServiceResponse(IConfiguratorManager configurationManager)
    {
        Submit();
    }
}
