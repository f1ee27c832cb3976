/*
 * ActionCenter.SendSamlLink invokes this with the url and optional liveAppInstance.
 */
namespace Shared.Client.Logic.Components.Ui;

public delegate void SamlLinkDelegate(string url, Guid? liveAppInstance);
