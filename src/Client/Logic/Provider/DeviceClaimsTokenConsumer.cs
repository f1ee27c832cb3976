using System.Collections.Generic;
using System.Threading;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Provider;

/// <summary>
/// Holds the device claims token of a session for the controller and the gateways; setting a new one tells them
/// to send it. Collect builds it from the system information and the on-demand claims of the authentication.
/// </summary>
public class DeviceClaimsTokenConsumer(ISystemInformationProvider systemInformation = null, DeviceInfo deviceInfo = null,
    DeviceScriptHandler scriptHandler = null) : IDeviceClaimsTokenConsumer
{
    private const string RunScript = "runScript";

    private readonly object _lock = new();
    private AuthenticationData _authentication;
    private Dictionary<string, object> _onDemandResults = new();

    public DeviceClaimsToken DeviceClaimsToken { get; private set; }

    /// <summary>
    /// Downloads the named device scripts from the controller.
    /// </summary>
    public Func<IEnumerable<string>, List<DeviceScriptFileContract>> DownloadScripts { get; set; }

    public event Action<DeviceClaimsToken> DeviceClaimsUpdated;

    public void Update(DeviceClaimsToken deviceClaimsToken)
    {
        DeviceClaimsToken = deviceClaimsToken;
        DeviceClaimsUpdated?.Invoke(deviceClaimsToken);
    }

    /// <summary>
    /// Evaluates the on-demand claims of a new authentication (a refreshed claims token keeps the earlier results;
    /// null evaluates the last authentication again), then rebuilds the token. True when the claims changed.
    /// </summary>
    public bool Collect(AuthenticationData authentication = null)
    {
        if (systemInformation == null)
        {
            return false;
        }

        lock (_lock)
        {
            try
            {
                if (authentication == null || !ReferenceEquals(authentication.OnDemandClaims, _authentication?.OnDemandClaims))
                {
                    _authentication = authentication ?? _authentication;
                    _onDemandResults = EvaluateOnDemandClaims(_authentication);
                }

                var os = systemInformation.OsInformation;
                var claims = new Dictionary<string, object>
                {
                    ["os"] = new { os.Name, os.Family, os.Version, os.Type, os.Architecture },
                    ["machineName"] = os.MachineName ?? deviceInfo?.MachineName,
                    ["deviceId"] = deviceInfo?.DeviceId,
                    ["platform"] = deviceInfo?.Platform,
                    ["clientVersion"] = systemInformation.GetClientVersion(),
                    ["locale"] = systemInformation.GetLocale(),
                    ["isAdmin"] = systemInformation.IsAdmin(),
                    ["firewallEnabled"] = systemInformation.IsFirewallEnabled(),
                    ["macAddresses"] = systemInformation.GetFilteredMacAddresses(),
                    ["custom"] = systemInformation.GetCustomClaims(),
                    ["onDemand"] = _onDemandResults
                };
                if (DeviceClaimsToken != null && claims.ToJson() == DeviceClaimsToken.Claims.ToJson())
                {
                    return false;
                }

                Log.Debug($"Device claims: {claims.ToJson()}");
                Update(new DeviceClaimsToken(claims));
                return true;
            }
            catch (Exception e)
            {
                Log.Warn($"Device claims could not be collected: {e.Message}");
                return false;
            }
        }
    }

    /// <summary>
    /// Runs the script of each "runScript" claim (downloaded first when missing or changed); the claim's value is
    /// the script's output, null when it could not run. Other commands are not known and left out.
    /// </summary>
    private Dictionary<string, object> EvaluateOnDemandClaims(AuthenticationData authentication)
    {
        var results = new Dictionary<string, object>();
        var claims = authentication?.OnDemandClaims ?? [];
        if (scriptHandler == null || claims.Count == 0)
        {
            return results;
        }

        var toDownload = scriptHandler.CheckScripts(authentication.DeviceScriptChecksums, out var paths);
        var saved = Task.CompletedTask;
        if (toDownload.Count > 0 && DownloadScripts != null)
        {
            saved = scriptHandler.SaveScriptsAsync(Task.Run(() => DownloadScripts(toDownload.Keys)));
            foreach (var (name, path) in toDownload)
            {
                paths[name] = path;
            }
        }

        try
        {
            foreach (var claim in claims)
            {
                if (claim.Command != RunScript || claim.Name == null || claim.Script == null || !paths.TryGetValue(claim.Script, out var path))
                {
                    Log.Warn($"On-demand claim '{claim.Name}' ({claim.Command} {claim.Script}) cannot be evaluated.");
                    continue;
                }

                var run = scriptHandler.RunDeviceScriptAsync(saved.ContinueWith(t => t.IsCompletedSuccessfully ? path : null),
                    claim.Args ?? "", claim.TimeoutSeconds * 1000, CancellationToken.None);
                results[claim.Name] = run.GetAwaiter().GetResult()?.Trim();
            }
        }
        finally
        {
            scriptHandler.CleanUp();
        }

        return results;
    }
}
