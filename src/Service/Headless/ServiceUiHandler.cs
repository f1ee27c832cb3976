using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;
using Shared.Service.Exceptions;

namespace Shared.Service.Headless;

/// <summary>
/// Plays the UI in service mode: answers the pending login actions from the configuration.
/// Each action is answered once per configured credentials, so a refused login is tried again
/// only after the headless client changes the configuration.
/// </summary>
public class ServiceUiHandler : IDisposable
{
    private readonly StatusProvider _statusProvider;
    private readonly IConfiguratorManager _configuratorManager;
    private readonly IPlatformTools _platformTools;
    private readonly object _lock = new();
    /// <summary>
    /// The credentials each action was answered with (a holder, since they may be null).
    /// </summary>
    private readonly ConditionalWeakTable<LoginAction, StrongBox<ConfiguredCredentials>> _answered = new();
    private string _lastRefusal;
    private bool _disposed;

    public ServiceUiHandler(StatusProvider statusProvider, IConfiguratorManager configuratorManager,
        IPlatformTools platformTools)
    {
        _statusProvider = statusProvider;
        _configuratorManager = configuratorManager;
        _platformTools = platformTools;
        _statusProvider.OnPendingConsumerActionsUpdated += ScheduleAnswer;
        _statusProvider.OnSendCurrentState += ScheduleAnswer;
    }

    /// <summary>
    /// Answers off the raising thread, as a UI would, so the session has finished publishing the
    /// action before it sees the answer.
    /// </summary>
    private void ScheduleAnswer()
    {
        _ = Task.Run(AnswerPendingLoginActions);
    }

    public void AnswerPendingLoginActions()
    {
        foreach (var action in TakeActionsToAnswer(out var credentials))
        {
            Answer(action, credentials);
        }
    }

    private List<LoginAction> TakeActionsToAnswer(out ConfiguredCredentials credentials)
    {
        lock (_lock)
        {
            credentials = _configuratorManager.GetCredentials();
            if (_disposed || !_platformTools.ShouldIBeRunning)
            {
                return [];
            }

            var toAnswer = new List<LoginAction>();
            foreach (var action in _statusProvider.GetPendingConsumerActions().OfType<LoginAction>().ToList())
            {
                if (action.Processing
                    || (_answered.TryGetValue(action, out var answeredWith) && ReferenceEquals(answeredWith.Value, credentials)))
                {
                    continue;
                }

                if (action is CredentialsLoginAction && credentials is null)
                {
                    Log.Debug("Credentials login pending: waiting for the headless client to configure credentials");
                    continue;
                }

                _answered.AddOrUpdate(action, new StrongBox<ConfiguredCredentials>(credentials));
                toAnswer.Add(action);
            }

            return toAnswer;
        }
    }

    private void Answer(LoginAction action, ConfiguredCredentials credentials)
    {
        Log.Info($"Answering {action.GetType().Name} from the service configuration");
        try
        {
            action.PlapResponse(_configuratorManager);
            lock (_lock)
            {
                _lastRefusal = null;
            }
        }
        catch (Exception e) when (e is ProviderNotSupportedException or OnboardingProviderNotSupportedException)
        {
            Log.Warn($"Service mode cannot answer {action.GetType().Name}: {e.Message}");
            lock (_lock)
            {
                _lastRefusal = e.Message;
            }
        }
    }

    /// <summary>
    /// "connection=&lt;status&gt; pending=&lt;login actions or -&gt; [error=&lt;message&gt;]", one line.
    /// </summary>
    public string GetStatus()
    {
        var loginActions = _statusProvider.GetPendingConsumerActions().OfType<LoginAction>().ToList();
        string pending = loginActions.Count == 0 ? "-" : string.Join(",", loginActions.Select(a => a.GetType().Name));
        string error;
        lock (_lock)
        {
            error = _lastRefusal ?? loginActions.Select(a => a.ErrorMessage).FirstOrDefault(e => e.HasError())?.Message;
        }

        string status = $"connection={_statusProvider.ConnectionStatus} pending={pending}";
        return error is null ? status : $"{status} error={error}";
    }

    public void Dispose()
    {
        lock (_lock)
        {
            _disposed = true;
        }

        _statusProvider.OnPendingConsumerActionsUpdated -= ScheduleAnswer;
        _statusProvider.OnSendCurrentState -= ScheduleAnswer;
    }
}
