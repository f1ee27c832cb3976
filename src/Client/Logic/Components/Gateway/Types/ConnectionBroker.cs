/*
 * Value type holding a broker's id and address with member-wise equality. Two instances are equal
 * when both strings match with ordinal, case-sensitive string equality. The hash multiplies the
 * Address hash by 397 and XORs it with the Id hash, counting null as 0.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Gateway.Types
{
    /// <summary>
    /// A broker as read from or written to JSON. The properties are get-only and filled by the
    /// constructor, which the serializer also reads through.
    /// </summary>
    public readonly struct ConnectionBroker
    {
        [JsonPropertyName("id")]
        public string Id { get; }

        [JsonPropertyName("address")]
        public string Address { get; }

        [JsonConstructor]
        public ConnectionBroker(string id, string address)
        {
            Id = id;
            Address = address;
        }

        public override string ToString()
        {
            return $"Id: {Id}, Address: {Address}";
        }

        private bool Equals(ConnectionBroker other)
        {
            return Address == other.Address && Id == other.Id;
        }

        public override bool Equals(object obj)
        {
            return obj is ConnectionBroker other && Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Example: Address and Id both null hash to 0. With unchecked, the multiplication
                // wraps instead of throwing.
                return ((Address != null ? Address.GetHashCode() : 0)*397)^(Id != null ? Id.GetHashCode() : 0);
            }
        }

        /// <summary>
        /// Two default instances (both strings null) compare equal.
        /// </summary>
        public static bool operator ==(ConnectionBroker left, ConnectionBroker right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(ConnectionBroker left, ConnectionBroker right)
        {
            return !left.Equals(right);
        }
    }
}
