using System.Collections.Generic;
using System.Linq;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;
using Shared.Service.Exceptions;

namespace Shared.Service.Headless;

/// <summary>
/// Plays the UI in service mode: adds the configured profile and answers the pending login
/// actions from the configuration. A pending action is answered once per configured credentials,
/// so a refused sign-in is tried again only after the headless client changes them.
/// </summary>
public class ServiceUiHandler : IDisposable
{
    private readonly StatusProvider _statusProvider;
    private readonly IConfiguratorManager _configuratorManager;
    private readonly IPlatformTools _platformTools;
    private readonly object _lock = new();
    /// <summary>
    /// The credentials each pending action was answered with; forgotten once it is no longer pending.
    /// </summary>
    private readonly Dictionary<LoginAction, ConfiguredCredentials> _answered = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// The last answered action and why service mode could not answer it; shown while that action is pending.
    /// </summary>
    private (LoginAction Action, string Message) _lastRefusal;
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
    /// Adds and selects the profile as a UI's setMimeUrl does; a URL the setup refuses throws
    /// ErrorMessageException.
    /// </summary>
    public void SetProfileUrl(string url)
    {
        _statusProvider.SetupLogic.AddProfileFromUrl(url);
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
        foreach (var action in TakeActionsToAnswer())
        {
            Answer(action);
        }
    }

    private List<LoginAction> TakeActionsToAnswer()
    {
        lock (_lock)
        {
            var pending = PendingLoginActions();
            foreach (var gone in _answered.Keys.Where(action => !pending.Contains(action)).ToList())
            {
                _answered.Remove(gone);
            }

            if (_disposed || !_platformTools.ShouldIBeRunning)
            {
                return [];
            }

            var credentials = _configuratorManager.GetCredentials();
            var toAnswer = new List<LoginAction>();
            foreach (var action in pending)
            {
                if (action.Processing
                    || (_answered.TryGetValue(action, out var answeredWith) && ReferenceEquals(answeredWith, credentials)))
                {
                    continue;
                }

                if (action is CredentialsLoginAction && credentials is null)
                {
                    Log.Debug("Credentials sign-in pending: waiting for the headless client to configure credentials");
                    continue;
                }

                _answered[action] = credentials;
                toAnswer.Add(action);
            }

            return toAnswer;
        }
    }

    private void Answer(LoginAction action)
    {
        Log.Info($"Answering '{action.Type}' from the service configuration");
        string refusal = null;
        try
        {
            action.PlapResponse(_configuratorManager);
        }
        catch (Exception e) when (e is ProviderNotSupportedException or OnboardingProviderNotSupportedException)
        {
            Log.Warn($"Service mode cannot answer '{action.Type}': {e.Message}");
            refusal = e.Message;
        }

        lock (_lock)
        {
            _lastRefusal = (action, refusal);
        }
    }

    private List<LoginAction> PendingLoginActions() =>
        _statusProvider.GetPendingConsumerActions().OfType<LoginAction>().ToList();

    /// <summary>
    /// One line: "connection=&lt;status&gt; sites=&lt;name:status,... or -&gt; pending=&lt;login action
    /// types or -&gt;", then " error=&lt;message&gt;" when a sign-in was refused or the session failed.
    /// </summary>
    public string GetStatus()
    {
        var pending = PendingLoginActions();
        string pendingTypes = pending.Count == 0 ? "-" : string.Join(",", pending.Select(action => action.Type));
        var sessionDetails = _statusProvider.SessionDetailsHandler.SessionDetails;
        var sites = sessionDetails.Sites;
        string siteStates = sites is null || sites.Count == 0
            ? "-"
            : string.Join(",", sites.Select(site => $"{site.Key}:{site.Value.Status}"));
        string error;
        lock (_lock)
        {
            error = (pending.Contains(_lastRefusal.Action) ? _lastRefusal.Message : null)
                ?? pending.Select(action => action.ErrorMessage).Append(sessionDetails.ErrorMessage)
                    .FirstOrDefault(e => e.HasError())?.Message;
        }

        string status = $"connection={_statusProvider.ConnectionStatus} sites={siteStates} pending={pendingTypes}";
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
