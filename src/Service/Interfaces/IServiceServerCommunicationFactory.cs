namespace Shared.Service.Interfaces;

public interface IServiceServerCommunicationFactory
{

}
