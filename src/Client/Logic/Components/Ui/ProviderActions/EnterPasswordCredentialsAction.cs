/*
 * A user action asking for a credentials password, with the Base64Url-encoded remedy lookup key as
 * its id.
 */
using System.Runtime.Serialization;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class EnterPasswordCredentialsAction(RemedyProperties remedyProperties) : UserAction(Base64UrlEncode(remedyProperties.LookupKey), remedyProperties.Message, "")
{
    [IgnoreDataMember]
    public RemedyProperties RemedyProperties { get; } = remedyProperties;

    public string Password { get; set; }

    /// <summary>
    /// Masks the password: any non-empty value prints as *** and a null or empty one prints
    /// nothing.
    /// </summary>
    public override string ToString()
    {
        return $"RemedyProperties: {RemedyProperties}, Message: {Message}, Password: {(string.IsNullOrEmpty(Password) ? "" : "***")}";
    }

    public override string Type => "enterPasswordCredentials";
}
