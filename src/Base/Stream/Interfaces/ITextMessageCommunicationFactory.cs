namespace Shared.Base.Stream.Interfaces;

/// <summary>
/// Opens text message channels to the peers of a transport (for the VPN driver: the gateway of a site).
/// </summary>
public interface ITextMessageCommunicationFactory
{
    ITextMessageCommunication CreateCommunication(string siteId, string gatewayName);
}
