using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming;

/// <summary>
/// What a UI request returns: success with an optional value, or the error to show.
/// </summary>
public class ContractResult
{
    public bool Success { get; init; }

    public object Value { get; init; }

    public ErrorMessage Error { get; init; }

    public static ContractResult Ok(object value = null) => new() { Success = true, Value = value };

    public static ContractResult Failed(ErrorMessage error) => new() { Success = false, Error = error };
}
