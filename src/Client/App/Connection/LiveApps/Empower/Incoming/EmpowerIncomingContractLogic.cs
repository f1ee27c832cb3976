using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Exceptions;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming;

/// <summary>
/// Runs the UI's requests. Every request counts as user activity (onActivity).
/// </summary>
public class EmpowerIncomingContractLogic(StatusProvider statusProvider, Action onActivity = null)
{
    /// <summary>
    /// The contract logic's value as a successful ContractResult, or its ErrorMessageException as a
    /// failed one.
    /// </summary>
    public object ContractResponse(IContractLogic contractLogic)
    {
        onActivity?.Invoke();
        try
        {
            var value = contractLogic.Execute(statusProvider);
            return value as ContractResult ?? ContractResult.Ok(value);
        }
        catch (ErrorMessageException e)
        {
            Log.Info($"{contractLogic.GetType().Name} refused: {e.ErrorMessage}");
            return ContractResult.Failed(e.ErrorMessage);
        }
    }

    /// <summary>
    /// Signs out; remembered credentials stay for the next sign-in.
    /// </summary>
    public void Logout()
    {
        onActivity?.Invoke();
        statusProvider.Logout(false);
    }

    public Task SuspendAsync()
    {
        onActivity?.Invoke();
        return statusProvider.SuspendAsync();
    }

    public void Resume()
    {
        onActivity?.Invoke();
        statusProvider.Resume();
    }

    public void Shutdown()
    {
        statusProvider.Shutdown();
    }
}
