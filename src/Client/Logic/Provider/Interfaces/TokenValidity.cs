/*
 * Validity states of a token; TokenProvider itself computes only Valid, ExpiringSoon and Expired.
 */
namespace Shared.Client.Logic.Provider.Interfaces;

public enum TokenValidity
{
    Valid,
    Expired,
    ReadyToUse,
    ExpiringSoon
}
