namespace Shared.Client.Resources;

public static class I18NHelper
{
    public static void SetLanguageFromLocale(string locale) => throw new NotImplementedException();
}
