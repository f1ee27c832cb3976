using System.IO;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel;

/// <summary>
/// One pending control channel request. Its result is collected when the answer arrived, the channel closed or the
/// time-out passed; GetResult then returns whether the gateway accepted it, or throws the error it answered with.
/// </summary>
public class ControlChannelRequestHandler(long id, string method, DateTime deadline) : IControlChannelRequestHandler
{
    private readonly object _lock = new();
    private bool _collected;
    private bool _result;
    private Exception _error;

    public long Id { get; } = id;

    public string Method { get; } = method;

    public bool ResultCollected()
    {
        lock (_lock)
        {
            if (!_collected && DateTime.UtcNow > deadline)
            {
                _collected = true;
                _error = new IOException($"No answer to '{Method}' in time.");
            }

            return _collected;
        }
    }

    public bool GetResult()
    {
        lock (_lock)
        {
            if (!_collected)
            {
                throw new InvalidOperationException($"The answer to '{Method}' has not arrived yet.");
            }

            if (_error != null)
            {
                throw _error;
            }

            return _result;
        }
    }

    internal void Complete(bool result)
    {
        lock (_lock)
        {
            if (_collected)
            {
                return;
            }

            _collected = true;
            _result = result;
        }
    }

    internal void Fail(Exception error)
    {
        lock (_lock)
        {
            if (_collected)
            {
                return;
            }

            _collected = true;
            _error = error;
        }
    }
}
