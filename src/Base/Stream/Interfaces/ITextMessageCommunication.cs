namespace Shared.Base.Stream.Interfaces;

/// <summary>
/// A channel of whole text messages to one peer. It starts waiting for the peer (neither open nor closed), is open
/// while messages can flow, and once closed it stays closed.
/// </summary>
public interface ITextMessageCommunication : IDisposable
{
    bool IsOpen { get; }

    bool IsClosed { get; }

    /// <summary>
    /// Raised on a transport thread for each message from the peer while the channel is open.
    /// </summary>
    event Action<string> OnMessageReceived;

    /// <summary>
    /// Sends one message. False (and the channel closed) when it could not be sent.
    /// </summary>
    bool Send(string message);
}
