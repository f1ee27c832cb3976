using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Utility.Url;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// An evsatix:// URL from the UI (typed in, or opened from the browser). A profile URL adds the
/// profile and selects it; with AutoLogin the session may then sign in by itself. Returns the
/// profile's id. A SAML sign-in result (evsatix://&lt;controller&gt;/saml?...) goes to the SAML sign-in waiting for it.
/// </summary>
public class SetMimeUrlContractLogic(UrlContract contract) : ContractLogic<UrlContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        if (!EvsatixUrlValidator.IsSafeUrl(Contract.Url))
        {
            throw new ErrorMessageException("The address is not a valid profile URL.");
        }

        if (SamlHandler.IsSignInResult(Contract.Url))
        {
            SamlHandler.CompleteSignIn(Contract.Url);
            return null;
        }

        var profile = statusProvider.SetupLogic.AddProfileFromUrl(Contract.Url);
        if (Contract.AutoLogin)
        {
            statusProvider.ShouldAutoLogin = true;
        }

        return new { Profile = profile.ExtractedId };
    }
}
