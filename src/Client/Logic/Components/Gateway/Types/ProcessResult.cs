/*
 * Lists four outcomes of a processing step; Success is the default value, zero.
 */
namespace Shared.Client.Logic.Components.Gateway.Types;

public enum ProcessResult
{
    Success,
    Failed,
    Continue,
    Aborted
}
