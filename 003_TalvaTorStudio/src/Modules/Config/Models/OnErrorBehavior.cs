/*
 * Choices for how a run reacts when processing a row fails.
 */
namespace TalvaTor.Studio.Modules.Config.Models;

public enum OnErrorBehavior
{
    StopBot,
    GoNextRow,
    RetryRow,
    PauseAndNotify
}
