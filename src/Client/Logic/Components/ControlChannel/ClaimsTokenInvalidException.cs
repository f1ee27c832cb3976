/*
 * Raised when the gateway rejects a claims token; TokenId names that token.
 */
namespace Shared.Client.Logic.Components.ControlChannel;

public class ClaimsTokenInvalidException(string message, string tokenId) : Exception(message)
{
    public string TokenId { get; } = tokenId;
}
