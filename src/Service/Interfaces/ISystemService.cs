namespace Shared.Service.Interfaces;

public interface ISystemService
{

}
