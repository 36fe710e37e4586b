/*
 * Announces bot runs: once at start, and at finish with a success flag, optional error, row count
 * and duration.
 */
using TalvaTor.Studio.Modules.Config.Models;

namespace TalvaTor.Studio.Modules.Config.Services;

public interface INotificationService
{
    Task NotifyBotStartedAsync(BotConfig config);
    Task NotifyBotFinishedAsync(BotConfig config, bool success, string? errorMessage = null, int rowsProcessed = 0, TimeSpan? duration = null);
}
