// Namespaces that files of the client import although they use no type of them.
namespace Shared.Client.Logic.Components.MacroHooks { }
namespace Shared.Client.Logic.Session.State.Core { }
namespace Shared.Client.Logic.Session.State.Core.Actions { }
namespace Shared.Client.Logic.IdentityProviders.MfaProviders { }
