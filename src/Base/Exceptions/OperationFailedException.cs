namespace Shared.Base.Exceptions;

public class OperationFailedException : System.Exception
{

}
