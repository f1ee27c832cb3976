namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// A claim the device evaluates when asked: "runScript" runs the device script named Script with Args; its output
/// becomes the value of the claim Name.
/// </summary>
public class OnDemandClaimContract
{
    public string Name { get; set; }

    public string Command { get; set; }

    public string Script { get; set; }

    public string Args { get; set; }

    public int TimeoutSeconds { get; set; } = 10;
}
