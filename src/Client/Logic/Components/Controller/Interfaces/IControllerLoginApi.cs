/*
 * Declares an interface with no members; implementing it adds no obligations.
 */
namespace Shared.Client.Logic.Components.Controller.Interfaces;

public interface IControllerLoginApi
{

}
