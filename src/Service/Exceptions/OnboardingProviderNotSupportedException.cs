namespace Shared.Service.Exceptions;

public class OnboardingProviderNotSupportedException : System.Exception
{
    public OnboardingProviderNotSupportedException(string message) { }
}
