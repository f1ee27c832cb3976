/*
 * A password warning message with an optional expiry time; Expires may be null.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts;

public class PasswordWarningContract
{
    public string Message { get; set; }

    public System.DateTime? Expires { get; set; }
}
