/*
 * UiSettings is an empty type, while UiSettingsChanged carries a numeric setting type and a
 * boolean value under the JSON names type and value.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Ui.Types;

public class UiSettings;

public class UiSettingsChanged
{
    /// <summary>
    /// WhenWritingDefault drops type when it is 0 and value when it is false, so Type 3 with Value
    /// false writes only type.
    /// </summary>
    [JsonPropertyName("type")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Performance", "CA1805:Do not initialize unnecessarily", Justification = "Needed for serialization")]
    public int Type = 0;

    [JsonPropertyName("value")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Performance", "CA1805:Do not initialize unnecessarily", Justification = "Needed for serialization")]
    public bool Value = false;
}
