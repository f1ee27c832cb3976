/*
 * Drives one gateway's control-channel connection from a periodic Process call. When the reconnect
 * timer has timed out, it creates a channel client through the factory if none exists, then logs
 * in, sends token updates and forwards pending unreachable-site lists. Token-provider and
 * device-claims events only set flags (_tokenAction, _hasIncomingTokenDuringRequest), and the next
 * pass does the sending. Requests are not awaited: their handlers are kept between passes and
 * polled with ResultCollected, then read once with GetResult. Exceptions thrown during a pass are
 * turned into token refreshes, timer resets or a never-timeout behavior, and any Failed result or
 * caught exception sets IsConnected to false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;
using BaseOperationFailedException = Shared.Base.Exceptions.OperationFailedException;

namespace Shared.Client.Logic.Components.Gateway
{
    public class GatewayLogic : IGatewayLogic
    {
        /// <summary>
        /// What the next connected pass must send: nothing, a full login, or an update-tokens
        /// request. Login is the starting value, so the first connected pass logs in.
        /// </summary>
        private enum TokenActions
        {
            Nothing,
            Login,
            Update
        }

        private readonly ITokenProvider _tokenProvider;
        private readonly IDeviceClaimsTokenConsumer _deviceTokenConsumer;
        private readonly IControlChannelFactory _controlChannelFactory;

        private readonly RetryTimer _reconnectRetryTimer;
        private readonly RetryTimer _unreachableSiteTimer;

        private IControlChannelClient _controlChannelClient;
        private IControlChannelRequestHandler _loginRequestHandler;
        private IControlChannelRequestHandler _updateTokensRequestHandler;

        /// <summary>
        /// Set after the provider accepted a request for a new claims token. It blocks login in
        /// ProcessApis until HandleClaimsTokenUpdated clears it.
        /// </summary>
        private bool _waitingClaimsTokenUpdate;
        /// <summary>
        /// Set by every accepted token event and cleared when a login or update request is created.
        /// If it is true once a request finishes, a token arrived after that request was built, and
        /// another update is needed.
        /// </summary>
        private bool _hasIncomingTokenDuringRequest;
        /// <summary>
        /// Cleared after each ProcessInternal call that returns without throwing. So a
        /// ClaimsTokenInvalidException on two passes in a row stops retrying, while one success in
        /// between resets the count.
        /// </summary>
        private bool _invalidClaimsTokenDetected;

        /// <summary>
        /// Null means nothing to send. An empty sequence is still sent, and it goes out at once
        /// without waiting on the unreachable-site timer.
        /// </summary>
        private IEnumerable<string> _pendingUnreachableSites;

        public bool IsConnected { get; private set; }
        /// <summary>
        /// True while disconnected, while a token action is pending, or while a site list waits to
        /// be sent.
        /// </summary>
        public bool NeedsUpdate => !IsConnected || _tokenAction != TokenActions.Nothing || _pendingUnreachableSites != null;
        public string GatewayName { get; }

        private readonly string _siteId;
        private readonly string _debugName;

        private TokenActions _tokenAction = TokenActions.Login;
        /// <summary>
        /// Taken only in DisposeControlChannel, which both Process and Dispose can reach.
        /// </summary>
        private readonly object _controlChannelDisposeLock = new();

        /// <summary>
        /// The three event subscriptions made here are removed only in CleanUp, which runs from
        /// Dispose. The increasingRetryTimer argument becomes the reconnect timer that gates
        /// Process.
        /// </summary>
        public GatewayLogic(
            string siteId,
            string gatewayName,
            string debugName,
            IControlChannelFactory controlChannelFactory,
            ITokenProvider tokenProvider,
            IDeviceClaimsTokenConsumer deviceTokenConsumer,
            RetryTimer increasingRetryTimer,
            RetryTimer unreachableSiteTimer)
        {
            _siteId = siteId;
            GatewayName = gatewayName;
            _debugName = debugName;
            _tokenProvider = tokenProvider;
            _controlChannelFactory = controlChannelFactory;
            _reconnectRetryTimer = increasingRetryTimer;
            _unreachableSiteTimer = unreachableSiteTimer;

            _tokenProvider.OnClaimsTokenUpdated += HandleClaimsTokenUpdated;
            _tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokensUpdatedAsync;

            _deviceTokenConsumer = deviceTokenConsumer;
            _deviceTokenConsumer.DeviceClaimsUpdated += HandleDeviceClaimsTokenUpdated;
        }

        private void ChangeTimeoutBehavior(RetryTimer.Behavior behavior)
        {
            _reconnectRetryTimer.TimeoutBehavior = behavior;
        }

        /// <summary>
        /// Does not close the channel. The next connected pass sends a fresh login on the existing
        /// client.
        /// </summary>
        public void ForceReconnect()
        {
            _tokenAction = TokenActions.Login;
        }

        /// <summary>
        /// Replaces any list not yet sent. When the unreachable-site timer is Normal, its buffer is
        /// extended by 3. When it is Inactive, ProcessApis starts it instead.
        /// </summary>
        public void NotifySitesUnreachableUpdated(IEnumerable<string> siteNames)
        {
            _pendingUnreachableSites = siteNames;
            if (_unreachableSiteTimer.TimeoutBehavior == RetryTimer.Behavior.Normal)
            {
                _unreachableSiteTimer.AddTimeoutBuffer(3);
            }
        }

        /// <summary>
        /// Drops any in-flight update handler, so its result is never collected and the next pass
        /// builds a new update with the newest tokens. A pending Login is kept as Login, because
        /// the login request itself carries the tokens.
        /// </summary>
        private void NewTokenArrived()
        {
            _hasIncomingTokenDuringRequest = true;
            _updateTokensRequestHandler = null;

            if (_tokenAction != TokenActions.Login)
            {
                _tokenAction = TokenActions.Update;
            }
        }

        /// <summary>
        /// Ignores null data. Clearing _waitingClaimsTokenUpdate releases a login held back in
        /// ProcessApis.
        /// </summary>
        private void HandleClaimsTokenUpdated(AuthenticationData authenticationData)
        {
            if (authenticationData == null)
            {
                return;
            }

            Log.Debug(_debugName.CreateCallerLog($"New claims token [{authenticationData.ClaimsToken.Info.TokenId}] supplied. Will send it."));

            NewTokenArrived();
            _waitingClaimsTokenUpdate = false;
        }

        /// <summary>
        /// Ignored while entitlement tokens are expired. It completes synchronously because it only
        /// sets flags.
        /// </summary>
        private Task HandleEntitlementTokensUpdatedAsync(AuthorizationData authorizationData)
        {
            if (_tokenProvider.EntitlementTokensValidity == TokenValidity.Expired)
            {
                return Task.CompletedTask;
            }

            Log.Debug(_debugName.CreateCallerLog("New entitlement token supplied. Will send it."));

            NewTokenArrived();

            return Task.CompletedTask;
        }

        private void HandleDeviceClaimsTokenUpdated(DeviceClaimsToken deviceClaimsToken)
        {
            if (deviceClaimsToken == null || _tokenProvider.EntitlementTokensValidity == TokenValidity.Expired)
            {
                Log.Debug(_debugName.CreateCallerLog("Not updating device claims because tokens are not valid yet."));
                return;
            }

            Log.Debug(_debugName.CreateCallerLog("New device claims supplied. Will send it."));

            NewTokenArrived();
        }

        public void Dispose()
        {
            CleanUp();
        }

        /// <summary>
        /// Drops the channel first, then unsubscribes, and leaves no token action pending.
        /// </summary>
        private void CleanUp()
        {
            DisposeControlChannel();

            _tokenProvider.OnClaimsTokenUpdated -= HandleClaimsTokenUpdated;
            _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokensUpdatedAsync;
            _deviceTokenConsumer.DeviceClaimsUpdated -= HandleDeviceClaimsTokenUpdated;

            _waitingClaimsTokenUpdate = false;
            _tokenAction = TokenActions.Nothing;
        }

        /// <summary>
        /// Both handlers are cleared even when no client exists, so a request from an earlier
        /// channel is never polled. The factory is cleaned up before the client is disposed.
        /// </summary>
        private void DisposeControlChannel()
        {
            lock (_controlChannelDisposeLock)
            {
                _loginRequestHandler = null;
                _updateTokensRequestHandler = null;
                if (_controlChannelClient == null)
                {
                    return;
                }

                Log.Debug(_debugName.CreateCallerLog("Disposing control channel client"));

                _controlChannelFactory.CleanUp();
                _controlChannelClient.Dispose();
                _controlChannelClient = null;
            }
        }

        /// <summary>
        /// Runs its work at most once per reconnect-timer timeout. The timer is restarted before
        /// the work, so a thrown exception still leaves it counting from this pass. Any result
        /// other than Failed calls Reset. IsConnected becomes true only on Success with a Connected
        /// client; Continue and Aborted leave it unchanged.
        /// </summary>
        public void Process(Time currentTime)
        {
            if (!_reconnectRetryTimer.HasTimedOut(currentTime))
            {
                return;
            }

            try
            {
                _reconnectRetryTimer.RestartTimer(currentTime);
                ProcessResult processResult = ProcessInternal(currentTime);
                _invalidClaimsTokenDetected = false;

                if (processResult != ProcessResult.Failed)
                {
                    _reconnectRetryTimer.Reset();

                    if (processResult == ProcessResult.Success && _controlChannelClient?.Connection == Connection.Connected)
                    {
                        IsConnected = true;
                    }

                    return;
                }
            }
            catch (ClaimsTokenInvalidException e)
            {
                Log.Warn(_debugName.CreateCallerLog($"Could not process the claims token. Reason: {e.Message}."));

                // Second invalid claims token in a row: the reconnect timer is set never to time
                // out, and the shown code never sets it back.
                if (_invalidClaimsTokenDetected)
                {
                    ChangeTimeoutBehavior(RetryTimer.Behavior.ForceNeverTimeout);
                }
                else
                {
                    _invalidClaimsTokenDetected = true;
                    Log.Warn(_debugName.CreateCallerLog($"Will try to refresh claims token once."));
                    // A login is queued and held until the new claims token arrives, but only when
                    // the provider accepted the refresh.
                    if (_tokenProvider.RefreshClaimsToken(e.TokenId))
                    {
                        _tokenAction = TokenActions.Login;
                        _waitingClaimsTokenUpdate = true;
                    }
                }
            }
            catch (NewClaimsTokenRequiredException e)
            {
                Log.Warn(_debugName.CreateCallerLog($"Rejected the claims token. Reason: {e.Message}. Will try to refresh."));
                _reconnectRetryTimer.Reset();

                // Same pattern as above: login is queued only if the provider accepts the new
                // token id.
                if (_tokenProvider.UpdateTokenId(e.TokenId))
                {
                    _tokenAction = TokenActions.Login;
                    _waitingClaimsTokenUpdate = true;
                }
            }
            catch (NewEntitlementTokenRequiredException e)
            {
                Log.Warn(_debugName.CreateCallerLog($"Rejected the entitlement token. Reason: '{e.Message}."));
                _reconnectRetryTimer.Reset();
                // No action is queued here. The entitlement-token event that follows sets Update
                // through NewTokenArrived.
                _tokenProvider.UpdateTokenId(e.TokenId);
            }
            catch (Exceptions.ApiVersionIncompatibleException e)
            {
                Log.Error(_debugName.CreateCallerLog($"Incompatible API version '{e.Message}'."));
                // No retry follows: the shown code never sets the timer behavior back.
                ChangeTimeoutBehavior(RetryTimer.Behavior.ForceNeverTimeout);
            }
            catch (SessionNotFoundException)
            {
                Log.Warn(_debugName.CreateCallerLog("Session not found."));

                _reconnectRetryTimer.Reset();
                // Queues a fresh login at once, without waiting for a new claims token.
                _tokenAction = TokenActions.Login;
                _waitingClaimsTokenUpdate = false;
            }
            catch (System.IO.IOException e)
            {
                // Only logged. The restarted timer decides when the next attempt runs.
                Log.Warn(_debugName.CreateCallerLog($"Connection/request failed. Reason: '{e.Message}'."));
            }
            catch (Exception e) when (e is InvalidDeviceClaimsException or BaseOperationFailedException)
            {
                Log.Error(_debugName.CreateCallerLog($"Connection to failed due to '{e.Message}'."));
            }

            // Reached after a Failed result or any caught exception.
            IsConnected = false;
        }

        /// <summary>
        /// Expired tokens give Failed without touching the channel. A Disconnected client is
        /// disposed and a new one is created in the same pass. If the factory throws IOException,
        /// the result is Failed.
        /// </summary>
        private ProcessResult ProcessInternal(Time currentTime)
        {
            if (_tokenProvider.ClaimsTokenValidity == TokenValidity.Expired
                || _tokenProvider.EntitlementTokensValidity == TokenValidity.Expired)
            {
                return ProcessResult.Failed;
            }

            if (_controlChannelClient?.Connection == Connection.Disconnected)
            {
                Log.Warn(_debugName.CreateCallerLog("Gateway connection is lost. Will reconnect."));
                DisposeControlChannel();
            }

            if (_controlChannelClient != null)
            {
                return ProcessApis(currentTime);
            }

            Log.Info(_debugName.CreateCallerLog($"Creating a new connection."));

            try
            {
                _controlChannelClient = _controlChannelFactory.CreateControlChannelClient(this);
            }
            catch (System.IO.IOException e)
            {
                Log.Error(_debugName.CreateCallerLog($"Connection problem with reason: {e.Message}."));
                return ProcessResult.Failed;
            }

            // A new client never reuses handlers from the old channel and always starts with a
            // login.
            _loginRequestHandler = null;
            _updateTokensRequestHandler = null;
            _tokenAction = TokenActions.Login;

            return ProcessApis(currentTime);
        }

        private bool ControlChannelConnected()
        {
            return _controlChannelClient is { Connection: Connection.Connected };
        }

        /// <summary>
        /// Works in a fixed order: login, then token update, then unreachable sites. Each stage
        /// runs only when the earlier ones have nothing pending. A client that is not yet Connected
        /// gives Success, and Process then leaves IsConnected unchanged.
        /// </summary>
        private ProcessResult ProcessApis(Time currentTime)
        {
            if (!ControlChannelConnected())
            {
                return ProcessResult.Success;
            }

            if (_tokenAction == TokenActions.Login && !_waitingClaimsTokenUpdate)
            {
                ProcessResult processResult = HandleLoginRequest(_controlChannelClient);

                // Aborted (an expired entitlement token being renewed) skips the logging and falls
                // through. Continue (still in flight) and Failed return at once.
                if (processResult != ProcessResult.Aborted)
                {
                    if (processResult == ProcessResult.Failed)
                    {
                        Log.Info(_debugName.CreateCallerLog("Rejected the login request."));
                    }

                    if (processResult != ProcessResult.Success)
                    {
                        return processResult;
                    }

                    Log.Info(_debugName.CreateCallerLog("Successfully logged in."));
                }

                // If a token event fired while the login was pending, an update follows in the
                // same pass. Example: login created, flag cleared; a claims-token event sets the
                // flag; the next pass gets Success, sets _tokenAction to Update and builds the
                // update immediately.
                if (!_hasIncomingTokenDuringRequest)
                {
                    _tokenAction = TokenActions.Nothing;
                    return processResult;
                }

                _tokenAction = TokenActions.Update;
            }

            if (_tokenAction == TokenActions.Update)
            {
                ProcessResult processResult = HandleUpdateTokensRequest(_controlChannelClient);

                // Aborted here means there were no tokens to send, and the action ends as Nothing.
                if (processResult != ProcessResult.Aborted)
                {
                    if (processResult == ProcessResult.Failed)
                    {
                        Log.Info(_debugName.CreateCallerLog("Rejected the update-tokens request."));
                    }

                    if (processResult != ProcessResult.Success)
                    {
                        return processResult;

                    }

                    Log.Info(_debugName.CreateCallerLog("Successfully updated tokens."));

                    // A token event set the flag after this request was built, so _tokenAction
                    // stays Update and Continue makes a later pass send another update.
                    if (_hasIncomingTokenDuringRequest)
                    {
                        return ProcessResult.Continue;
                    }
                }

                _tokenAction = TokenActions.Nothing;
            }

            // Sites go out only when no token action is pending. A non-empty list starts the
            // Inactive timer on the first pass, then waits until it times out. The send is only
            // begun, and the list is cleared and the timer reset right after.
            if (_pendingUnreachableSites != null && _tokenAction == TokenActions.Nothing)
            {
                if (_pendingUnreachableSites.Any())
                {
                    if (_unreachableSiteTimer.TimeoutBehavior == RetryTimer.Behavior.Inactive)
                    {
                        _unreachableSiteTimer.RestartTimer(currentTime);
                        return ProcessResult.Success;
                    }

                    if (!_unreachableSiteTimer.HasTimedOut(currentTime))
                    {
                        return ProcessResult.Success;
                    }
                }

                Log.Debug(_debugName.CreateCallerLog($"Sending unreachable sites {_pendingUnreachableSites.ToQuotedArrayString()}."));
                _controlChannelClient.BeginSendUnreachableSites(_pendingUnreachableSites);
                _pendingUnreachableSites = null;
                _unreachableSiteTimer.Reset();
            }

            return ProcessResult.Success;
        }

        /// <summary>
        /// An entitlement token whose expiration is earlier than local time is renewed and the
        /// login is Aborted. A null handler, meaning there is no claims token, gives Success with
        /// no login sent. The handler is cleared before reading its result, so a rejected login is
        /// not read twice.
        /// </summary>
        private ProcessResult HandleLoginRequest(IControlChannelClient controlChannelClient)
        {
            EntitlementTokenInfo? tokenInfo = _tokenProvider.GetEntitlementToken(_siteId)?.TokenInfo;

            // The lifted comparison is false when tokenInfo is null, so a missing entitlement
            // token does not stop the login.
            if (tokenInfo?.ExpirationTime < DateTime.Now)
            {
                Log.Warn(_debugName.CreateCallerLog("Entitlement Token has expired. Will renew."));
                _reconnectRetryTimer.Reset();
                _tokenProvider.UpdateTokenId(tokenInfo.Value.TokenId);
                return ProcessResult.Aborted;
            }

            if (_loginRequestHandler == null)
            {
                _loginRequestHandler = CreateLoginRequest(controlChannelClient);
            }

            if (_loginRequestHandler == null)
            {
                return ProcessResult.Success;
            }

            if (!_loginRequestHandler.ResultCollected())
            {
                return ProcessResult.Continue;
            }

            IControlChannelRequestHandler requestHandler = _loginRequestHandler;
            _loginRequestHandler = null;

            if (!requestHandler.GetResult())
            {
                return ProcessResult.Failed;
            }

            return ProcessResult.Success;
        }

        /// <summary>
        /// Only the claims token is required; the device claims and entitlement tokens are passed
        /// as they are, null included. Clearing the flag here marks every later token event as
        /// newer than this request.
        /// </summary>
        private IControlChannelRequestHandler CreateLoginRequest(IControlChannelClient controlChannelClient)
        {
            ClaimsToken claimsToken = _tokenProvider.ClaimsToken;
            DeviceClaimsToken deviceClaimsToken = _deviceTokenConsumer.DeviceClaimsToken;
            EntitlementToken entitlementToken = _tokenProvider.GetEntitlementToken(_siteId);

            if (claimsToken == null)
            {
                _loginRequestHandler = null;
                return null;
            }

            Log.Info(_debugName.CreateCallerLog("Logging in."));

            _hasIncomingTokenDuringRequest = false;

            return controlChannelClient.BeginLogin(claimsToken, deviceClaimsToken, entitlementToken);
        }

        /// <summary>
        /// Polls the handler the same way as HandleLoginRequest. The difference is that having
        /// nothing to send gives Aborted.
        /// </summary>
        private ProcessResult HandleUpdateTokensRequest(IControlChannelClient controlChannelClient)
        {
            if (_updateTokensRequestHandler == null)
            {
                _updateTokensRequestHandler = CreateTokenUpdateRequest(controlChannelClient);
            }

            if (_updateTokensRequestHandler == null)
            {
                return ProcessResult.Aborted;
            }

            if (!_updateTokensRequestHandler.ResultCollected())
            {
                return ProcessResult.Continue;
            }

            IControlChannelRequestHandler requestHandler = _updateTokensRequestHandler;
            _updateTokensRequestHandler = null;

            if (!requestHandler.GetResult())
            {
                return ProcessResult.Failed;
            }

            return ProcessResult.Success;
        }

        /// <summary>
        /// Expired claims or entitlement tokens are sent as null. The request is built if at least
        /// one of the three tokens is present.
        /// </summary>
        private IControlChannelRequestHandler CreateTokenUpdateRequest(IControlChannelClient controlChannelClient)
        {
            ClaimsToken claimsToken = _tokenProvider.ClaimsTokenValidity != TokenValidity.Expired
                ? _tokenProvider.ClaimsToken
                : null;
            DeviceClaimsToken deviceClaimsToken = _deviceTokenConsumer.DeviceClaimsToken;
            EntitlementToken entitlementToken = _tokenProvider.EntitlementTokensValidity != TokenValidity.Expired
                ? _tokenProvider.GetEntitlementToken(_siteId)
                : null;

            if (claimsToken == null && deviceClaimsToken == null && entitlementToken == null)
            {
                _updateTokensRequestHandler = null;
                return null;
            }

            Log.Info(_debugName.CreateCallerLog("Updating tokens."));

            _hasIncomingTokenDuringRequest = false;

            return controlChannelClient.BeginUpdateTokens(claimsToken, deviceClaimsToken, entitlementToken);
        }
    }
}
