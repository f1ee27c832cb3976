/*
 * Holds the client's user options and the Setup object passed to the constructor; ToString reports
 * only AutoStart and ClientType.
 */
using Shared.Client.DeviceClaims;
using Shared.Ssl;
using Shared.Client.Logic.Components.Setup;
using Shared.Extensions;

namespace Shared.Client.App;

public class AppSettings(Setup setup)
{
    public bool AutoStart { get; set; }

    public bool AutoSaml { get; set; }

    public bool KeepCredentials { get; set; }

    public bool PinCaching { get; set; }

    public ClientType ClientType { get; init; }

    /// <summary>
    /// Set once when the object is built, by calling shim_mum_enable on the native wrapper; it is
    /// true only when that call returns OK.
    /// </summary>
    public bool IsMultiUser { get; } = SslWrapper.shim_mum_enable() == SslWrapper.ShimMumResult.OK;
    public string? CryptoKey { get; set; }
    public bool NoIntroMessage { get; set; }

    public string? BrowserHost { get; set; }

    public Setup Setup { get; } = setup;

    public SwitchingProfileInformation? LastProfileSwitch { get; set; }

    public override string ToString()
    {
        return $"{nameof(AutoStart)}: {AutoStart}, {nameof(ClientType)}: {ClientType}";
    }
}
