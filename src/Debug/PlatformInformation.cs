namespace Shared.Debug;

public static class PlatformInformation
{
    public static OperatingSystem DetectOs() => throw new NotImplementedException();

    public static string PrintOs() => throw new NotImplementedException();
}
