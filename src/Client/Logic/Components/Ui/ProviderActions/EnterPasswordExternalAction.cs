/*
 * A user action for an external password; the message and Name both come from the remedy's Name,
 * and the id is the Base64Url-encoded lookup key.
 */
using System.Runtime.Serialization;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class EnterPasswordExternalAction(RemedyProperties remedyProperties) : UserAction(Base64UrlEncode(remedyProperties.LookupKey), remedyProperties.Name, null)
{

    [IgnoreDataMember]
    public RemedyProperties RemedyProperties { get; } = remedyProperties;

    [IgnoreDataMember]
    public string Name { get; } = remedyProperties.Name;

    public override string Type => "enterPasswordExternal";

}
