/*
 * Value type for a gateway's id, address, protocol and weight, with JSON names and equality over
 * all four members.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Gateway.Types
{
    public readonly struct Gateway
    {
        [JsonPropertyName("id")] public string Id { get; }
        [JsonPropertyName("address")] public string Address { get; }
        [JsonPropertyName("protocol")] public string Protocol { get; }
        [JsonPropertyName("weight")] public int Weight { get; }

        public Gateway(string id, string address, string protocol, int weight)
        {
            Id = id;
            Address = address;
            Protocol = protocol;
            Weight = weight;
        }

        public override string ToString()
        {
            return $"Id: {Id}, Address: {Address}, Protocol: {Protocol}, Weight: {Weight}";
        }

        private bool Equals(Gateway other) => Weight == other.Weight && Protocol == other.Protocol && Address == other.Address && Id == other.Id;

        public override bool Equals(object obj) => obj is Gateway other && Equals(other);

        /// <summary>
        /// Starts from Weight, then folds in Protocol, Address and Id, each step multiplying by 397
        /// and XORing, with null as 0. Example: Weight 1 with all strings null gives 1*397*397*397
        /// = 62,570,773. Overflow on larger weights wraps because of unchecked.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hashCode = Weight;
                hashCode = (hashCode*397) ^ (Protocol != null ? Protocol.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (Address != null ? Address.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (Id != null ? Id.GetHashCode() : 0);
                return hashCode;
            }
        }

        public static bool operator ==(Gateway left, Gateway right) => left.Equals(right);

        public static bool operator !=(Gateway left, Gateway right) => !left.Equals(right);
    }
}
