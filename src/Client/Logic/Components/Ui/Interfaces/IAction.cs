namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// <summary>
/// Something pending that the UI shows: found by Id, told apart by Type.
/// </summary>
public interface IAction
{
    string Id { get; }

    string Type { get; }
}
