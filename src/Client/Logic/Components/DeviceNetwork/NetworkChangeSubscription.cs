/*
 * Ties an optional callback to the operating system's network address change event for the life of
 * the object. The constructor wraps the action in one handler and keeps it, so Dispose removes
 * exactly that delegate. A failed subscription is logged and leaves _subscribed false, so Dispose
 * then does nothing.
 */
using System;
using Shared.Debug;
using Shared.Extensions;
using System.Net.NetworkInformation;

namespace Shared.Client.Logic.Components.DeviceNetwork
{
    public class NetworkChangeSubscription : INetworkChangeSubscription
    {
        private readonly NetworkAddressChangedEventHandler _handler;
        private readonly bool _subscribed;

        public NetworkChangeSubscription(Action? onChangeReset)
        {
            // Sender and event arguments are ignored. A null action makes the handler do nothing,
            // but the handler is still subscribed.
            _handler = (_, _) => onChangeReset?.Invoke();
            try
            {
                NetworkChange.NetworkAddressChanged += _handler;
                _subscribed = true;
            }
            catch (NetworkInformationException exception)
            {
                Log.Warn($"Failed to add network address change listener: {exception.GetMessage()}");
            }
        }

        public void Dispose()
        {
            if (!_subscribed)
            {
                return;
            }

            try
            {
                NetworkChange.NetworkAddressChanged -= _handler;
            }
            catch (NetworkInformationException exception)
            {
                Log.Warn($"Failed to remove network address change listener: {exception.GetMessage()}");
            }
        }
    }
}
