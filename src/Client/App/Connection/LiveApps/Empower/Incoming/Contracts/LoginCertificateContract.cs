/*
 * Certificate sign-in body: Thumbprint and Pin strings with CancelPin and Refresh flags.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class LoginCertificateContract
{
    public bool CancelPin { get; set; }

    public string Pin { get; set; }

    public bool Refresh { get; set; }

    public string Thumbprint { get; set; }
}
