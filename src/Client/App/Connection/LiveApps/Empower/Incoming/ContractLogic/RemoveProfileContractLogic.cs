using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Exceptions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Removes a profile by id; its session ends on the next pass of the loop.
/// </summary>
public class RemoveProfileContractLogic(SetProfileContract contract) : ContractLogic<SetProfileContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        var profile = statusProvider.SetupLogic.FindProfile(Contract.Profile)
            ?? throw new ErrorMessageException($"There is no profile '{Contract.Profile}'.");
        statusProvider.SetupLogic.RemoveProfileAsync(profile).GetAwaiter().GetResult();
        return null;
    }
}
