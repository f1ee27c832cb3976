/*
 * Holds an override source IP string and raises OnOverrideSrcUpdated only when an assignment
 * changes the value, compared with string equality, so assigning the same value twice fires
 * nothing.
 */
using System;

namespace Shared.Client.Logic.Provider;

public class OverrideSrcIpProvider
{
    public event Action OnOverrideSrcUpdated;

    private string _overrideSrcIp;
    public string OverrideSrcIp
    {
        get => _overrideSrcIp;
        set
        {
            var tempOverrideSrcIp = _overrideSrcIp;
            _overrideSrcIp = value;
            if (_overrideSrcIp != tempOverrideSrcIp)
            {
                OnOverrideSrcUpdated?.Invoke();
            }
        }
    }
}
