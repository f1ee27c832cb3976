/*
 * The notice is queued before the throw, so the user still sees it after the request fails.
 * AppCancelledContractLogic later removes such notices by the shared UnsupportedShortcut type.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Exceptions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Opens an entitled app: a web address goes to the UI as a web link; any other shows that the client cannot open it.
/// </summary>
public class AppTriggeredContractLogic(AppTriggeredContract contract) : ContractLogic<AppTriggeredContract>(contract)
{
    public const string UnsupportedShortcut = "unsupportedShortcut";

    public override object Execute(StatusProvider statusProvider)
    {
        var app = statusProvider.AppShortcutStore.Find(Contract.Id) ?? throw new ErrorMessageException($"There is no app '{Contract.Id}'.");
        // This check runs after the app lookup, so an unknown app reports that error first, even
        // when no profile is selected.
        var actionCenter = statusProvider.ActionCenter ?? throw new ErrorMessageException("No profile is selected.");
        if (Uri.TryCreate(app.Url, UriKind.Absolute, out var url) && (url.Scheme == Uri.UriSchemeHttps || url.Scheme == Uri.UriSchemeHttp))
        {
            actionCenter.SendWeblink(url.AbsoluteUri);
            return app;
        }

        var notice = new UserPromptAction(UnsupportedShortcut, app.Id, $"'{app.Name}' cannot be opened by this client.");
        // Any input on the notice removes it from the action center.
        notice.OnUserInput += () => actionCenter.RemoveRequest(notice, true);
        actionCenter.RequestNewInput(notice);
        throw new ErrorMessageException(notice.Message);
    }
}
