using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Exceptions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Tells whether a URL is a profile URL without adding it: the profile it describes, or why not.
/// </summary>
public class ValidateUrlContractLogic(UrlContract contract) : ContractLogic<UrlContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        if (!Profile.TryParse(Contract.Url, out var profile, out var error))
        {
            throw new ErrorMessageException(error);
        }

        return new
        {
            Id = profile.ExtractedId,
            profile.Name,
            Controller = profile.ControllerHost,
            IdentityProvider = profile.IdentityProviderName,
            Group = profile.Grouping?.Name,
            profile.Grouping?.Weight
        };
    }
}
