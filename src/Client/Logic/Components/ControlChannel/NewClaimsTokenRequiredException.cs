/*
 * An exception carrying a message plus the TokenId string of the token involved.
 */
namespace Shared.Client.Logic.Components.ControlChannel;

public class NewClaimsTokenRequiredException(string message, string tokenId) : Exception(message)
{
    public string TokenId { get; } = tokenId;
}
