namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Asks the user to apply a profile configuration pushed by the controller; answering runs Apply.
/// </summary>
public class ProfileConfigurationUpdateAction(string message, Func<Task> apply)
    : UserAction("profile-configuration-update", message, null, null, true)
{
    public Func<Task> Apply { get; } = apply;

    public override string Type => "profileConfigurationUpdate";
}
