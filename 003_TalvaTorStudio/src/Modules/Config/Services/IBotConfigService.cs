/*
 * Async contract for reading, saving and deleting bot configurations, implemented by the
 * file-backed BotConfigService.
 */
using TalvaTor.Studio.Modules.Config.Models;

namespace TalvaTor.Studio.Modules.Config.Services;

public interface IBotConfigService
{
    Task<IReadOnlyList<BotConfig>> GetAllAsync();
    Task<BotConfig?> GetByIdAsync(string id);
    Task<BotConfig> SaveAsync(BotConfig config);
    Task DeleteAsync(string id);
}
