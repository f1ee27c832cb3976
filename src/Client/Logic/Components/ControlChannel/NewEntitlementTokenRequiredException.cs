/*
 * An exception carrying a message plus the TokenId string of the token involved.
 */
namespace Shared.Client.Logic.Components.ControlChannel;

public class NewEntitlementTokenRequiredException(string message, string tokenId) : Exception(message)
{
    public string TokenId { get; } = tokenId;
}
