/*
 * Url plus AutoLogin; ValidateUrlContractLogic reads only the Url, SetMimeUrlContractLogic reads
 * both.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class UrlContract
{
    public bool AutoLogin { get; set; }

    public string Url { get; set; }
}
