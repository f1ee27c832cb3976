using System.Text.Json;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error;

/// <summary>
/// The body of a 406 answer: the API versions the controller accepts.
/// </summary>
public class NotAcceptableRestErrorContract
{
    public string Message { get; set; }

    public int? MinimumApiVersion { get; set; }

    public int? MaximumApiVersion { get; set; }

    /// <summary>
    /// A body that is not such JSON gives a contract holding the body as its message.
    /// </summary>
    public static NotAcceptableRestErrorContract FromBody(string body)
    {
        if (!string.IsNullOrWhiteSpace(body))
        {
            try
            {
                return Serializer.ToObject<NotAcceptableRestErrorContract>(body) ?? new NotAcceptableRestErrorContract();
            }
            catch (JsonException)
            {
            }
        }

        return new NotAcceptableRestErrorContract { Message = body };
    }
}
