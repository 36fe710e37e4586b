/*
 * CRUD contract for bot configurations; saving returns the stored config, and a lookup by id may
 * return null.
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
