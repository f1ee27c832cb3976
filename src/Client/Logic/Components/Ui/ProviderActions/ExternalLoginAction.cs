/*
 * External provider login state; it keeps LoginAction's ServiceResponse, so answering it throws
 * ProviderNotSupportedException.
 */
using System;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class ExternalLoginAction : AuthenticationLoginAction
{
    public bool LoginInProgress { get; set; }
    public string Username { get; set; }
    public string Provider { get; set; }
    public bool SwitchUser { get; set; }
    public Guid? LiveAppInstance { get; set; }
}
