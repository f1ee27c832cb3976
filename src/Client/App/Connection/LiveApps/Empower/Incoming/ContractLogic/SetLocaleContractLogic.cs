/*
 * Hands the locale string to StatusProvider.SetLocale as received, without checking it here;
 * returning null yields a successful ContractResult with no value.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetLocaleContractLogic(SetLocaleContract contract) : ContractLogic<SetLocaleContract>(contract)
{
    public override object Execute(StatusProvider statusProvider)
    {
        statusProvider.SetLocale(Contract.Locale);
        return null;
    }
}
