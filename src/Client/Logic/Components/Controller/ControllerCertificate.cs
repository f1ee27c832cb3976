using Shared.Client.Logic.Components.Controller.Types;

namespace Shared.Client.Logic.Components.Controller;

public static class ControllerCertificate
{
    /// <summary>
    /// The secure-storage key of a user's VPN certificate on one controller.
    /// </summary>
    public static string CreateCertificateStorageName(ControllerUrl controllerUrl, string distinguishedName)
    {
        return $"{controllerUrl.Authority}|{distinguishedName}";
    }
}
