/*
 * Builds a GatewayLogic for one named gateway of one site, looking both up in the token provider's
 * current authorization data. CreateGatewayLogic returns null when there is no authorization data,
 * no token for the site, or no gateway with that name. Otherwise it builds a ControlChannelFactory
 * with the site's API version and hands it, the shared providers and two new increasing retry
 * timers to the GatewayLogic.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel.Factory;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Gateway.Factory
{
    public class GatewayLogicFactory : IGatewayLogicFactory
    {
        private readonly ITextMessageCommunicationFactory _vpnCommunicationFactory;
        private readonly ITokenProvider _tokenProvider;
        private readonly IDeviceClaimsTokenConsumer _deviceTokenConsumer;
        private readonly ISiteStatusProvider _siteStatusProvider;
        private readonly IRemedyConsumer _remedyConsumer;
        private readonly LogPackageHandler _logPackageHandler;

        public GatewayLogicFactory(ITextMessageCommunicationFactory vpnCommunicationFactory, ITokenProvider tokenProvider, IDeviceClaimsTokenConsumer deviceTokenConsumer, ISiteStatusProvider siteStatusProvider,
            IRemedyConsumer remedyConsumer, LogPackageHandler logPackageHandler)
        {
            _vpnCommunicationFactory = vpnCommunicationFactory;
            _tokenProvider = tokenProvider;
            _deviceTokenConsumer = deviceTokenConsumer;
            _siteStatusProvider = siteStatusProvider;
            _remedyConsumer = remedyConsumer;
            _logPackageHandler = logPackageHandler;
        }

        public IGatewayLogic? CreateGatewayLogic(string siteId, string gatewayName, string debugName,
            ClientAppSource clientAppSource)
        {
            // The siteId is compared with SiteInfo.Name. Find takes the first match, so if two
            // tokens share a site name, the first one is used.
            var token = _tokenProvider.AuthorizationData?.Tokens.Find(token => token.SiteInfo.Name == siteId);
            var gateway = token?.SiteInfo.Gateways.Find(gateway => gateway.Name == gatewayName);

            if (gateway == null)
            {
                return null;
            }

            // A gateway can only be found when a token was found, so token is not null here.
            var apiVersion = token!.SiteInfo.ApiVersion;
            var controlChannelFactory = new ControlChannelFactory(apiVersion, siteId, gatewayName, debugName,
                _vpnCommunicationFactory,
                _remedyConsumer, _siteStatusProvider, _tokenProvider, clientAppSource, _logPackageHandler);

            // New timers on every call, so retry and unreachable-site state is never shared between
            // gateways.
            var timeBetweenConnectionRetriesTimer = new RetryTimerIncreasing(1, 30);
            var unreachableSiteTimer = new RetryTimerIncreasing(3, 10);

            Log.Info(debugName.CreateCallerLog($"Connected to '{gatewayName}'"));

            return new GatewayLogic(siteId, gatewayName, debugName, controlChannelFactory
                , _tokenProvider, _deviceTokenConsumer,
                timeBetweenConnectionRetriesTimer, unreachableSiteTimer);
        }

        /// <summary>
        /// Returns 0 when there is no authorization data or no token whose site name matches.
        /// </summary>
        public int GetNumberOfGateways(string siteId)
        {
            return _tokenProvider.AuthorizationData?.Tokens.Find(token => token.SiteInfo.Name == siteId)?.SiteInfo
                .Gateways.Count ?? 0;
        }
    }
}
