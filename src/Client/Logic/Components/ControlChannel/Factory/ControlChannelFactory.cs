/*
 * Builds control channel clients for one site and gateway: each CreateControlChannelClient call
 * opens a new text message communication for the site id and gateway name. It wraps that
 * communication in a ControlChannelClient together with the stored API version, names, remedy
 * consumer, client app source and log upload delegate. The factory holds only the last client it
 * made and disposes it through CleanUp before making the next, so an earlier client handed out
 * stops working once a new one is requested.
 */
using System.IO;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Factory;

/// <summary>
/// Makes the control channel clients of one gateway of one site, over the given text message transport.
/// </summary>
public class ControlChannelFactory : IControlChannelFactory
{
    private readonly int _apiVersion;
    private readonly string _siteId;
    private readonly string _gatewayName;
    private readonly string _debugName;
    private readonly ITextMessageCommunicationFactory _communicationFactory;
    private readonly IRemedyConsumer _remedyConsumer;
    private readonly ISiteStatusProvider _siteStatusProvider;
    private readonly ClientAppSource _clientAppSource;
    private readonly Action<string> _uploadLogs;
    /// <summary>
    /// The latest client made; it is owned here and disposed by CleanUp.
    /// </summary>
    private ControlChannelClient _client;

    public ControlChannelFactory(int apiVersion, string siteId, string gatewayName, string debugName, ITextMessageCommunicationFactory communicationFactory, IRemedyConsumer remedyConsumer, ISiteStatusProvider siteStatusProvider, ITokenProvider tokenProvider, ClientAppSource clientAppSource, LogPackageHandler logPackageHandler)
    {
        _apiVersion = apiVersion;
        _siteId = siteId;
        _gatewayName = gatewayName;
        _debugName = debugName;
        _communicationFactory = communicationFactory;
        _remedyConsumer = remedyConsumer;
        _siteStatusProvider = siteStatusProvider;
        _clientAppSource = clientAppSource;
        // The token provider is captured only by this delegate and is not kept as a field. With no
        // log package handler the delegate is null, and the client receives null for uploadLogs.
        _uploadLogs = logPackageHandler == null ? null : id => logPackageHandler.UploadLogs(tokenProvider, id);
    }

    /// <summary>
    /// Throws IOException while the sites are suspended.
    /// </summary>
    public IControlChannelClient CreateControlChannelClient(IGatewayLogic gatewayLogic)
    {
        // A null status provider counts as not suspended. The check runs before CleanUp, so a
        // refused call leaves the current client alive.
        if (_siteStatusProvider?.Suspended == true)
        {
            throw new IOException($"Sites are suspended: no control channel to '{_gatewayName}'.");
        }

        CleanUp();
        var communication = _communicationFactory.CreateCommunication(_siteId, _gatewayName);
        _client = new ControlChannelClient(communication, _apiVersion, _siteId, _gatewayName, _debugName, _remedyConsumer,
            _clientAppSource, uploadLogs: _uploadLogs);
        return _client;
    }

    public void CleanUp()
    {
        _client?.Dispose();
        _client = null;
    }
}
