using TalvaTor.Studio.Modules.Config.Models;

namespace TalvaTor.Studio.Modules.Config.Services;

/// <summary>
/// Sends bot lifecycle notices; each call returns early unless the matching config flag is set.
/// </summary>
public interface INotificationService
{
    /// <summary>Sends a "bot started" notification if the bot config has NotifyOnStart enabled.</summary>
    Task NotifyBotStartedAsync(BotConfig config);

    /// <summary>Sends a "bot finished" notification based on success/error config flags.</summary>
    Task NotifyBotFinishedAsync(BotConfig config, bool success, string? errorMessage = null,
        int rowsProcessed = 0, TimeSpan? duration = null);
}
