using System.Globalization;
using Shared.Debug;

namespace Shared.Client.Resources;

public static class I18NHelper
{
    /// <summary>
    /// Sets the UI culture from a locale such as "en-US"; an unknown locale keeps the current one.
    /// </summary>
    public static void SetLanguageFromLocale(string locale)
    {
        try
        {
            CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.GetCultureInfo(locale);
        }
        catch (Exception e) when (e is CultureNotFoundException or ArgumentNullException)
        {
            Log.Warn($"Unknown locale '{locale}'.");
        }
    }
}
