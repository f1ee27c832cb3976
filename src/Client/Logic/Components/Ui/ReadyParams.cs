/*
 * Mutable holder of an AutoLogin flag and the StoredSettingsBlob string.
 */
namespace Shared.Client.Logic.Components.Ui;

public class ReadyParams
{
    public bool AutoLogin { get; set; }

    public string StoredSettingsBlob { get; set; }
}
