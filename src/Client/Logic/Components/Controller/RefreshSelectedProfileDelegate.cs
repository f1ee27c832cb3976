/*
 * Declares a callback type that takes no arguments and returns nothing.
 */
namespace Shared.Client.Logic.Components.Controller;

public delegate void RefreshSelectedProfileDelegate();
