/*
 * SAML sign-in body: a LiveAppInstance Guid and a SwitchUser flag.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class LoginSamlContract
{
    public Guid LiveAppInstance { get; set; }

    public bool SwitchUser { get; set; }
}
