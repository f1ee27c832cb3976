/*
 * Grouping as read from the profile URL's JSON, checked by Profile before use.
 */
namespace Shared.Client.Logic.Components.Profiles;

public class ProfileGroupingContract
{
    public string Name { get; set; }

    public int Weight { get; set; }
}
