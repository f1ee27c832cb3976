/*
 * Client update notice with a fixed id and no message; the update link and the flags are set later
 * through properties.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class NewClientUpdateAction : UserAction
{
    private const string FixedId = "new-client-update";

    public string UpdateLink { get; set; }
    public bool IsDownloading { get; set; }
    public bool IsInformed { get; set; }
    public bool IsUpgradableGnomeSoftware { get; set; }

    public NewClientUpdateAction() : base(FixedId, null, null, null, false) { }

    public override string Type => "clientNewUpdate";
}
