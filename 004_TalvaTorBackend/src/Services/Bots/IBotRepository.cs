/*
 * Declares bot storage: lookups and deletes take a workspace id, saving takes the bot itself, and
 * GetWorkspaceIdForBotAsync resolves a workspace from a bot id.
 */
using TalvaTor.Shared.Models;

namespace TalvaTor.Backend.Services.Bots
{
    public interface IBotRepository
    {
        Task<List<Bot>> GetAllAsync(string workspaceId);
        Task<Bot?> GetByIdAsync(string id, string workspaceId);
        Task<string?> GetWorkspaceIdForBotAsync(string id);
        Task<Bot> SaveAsync(Bot bot);
        Task DeleteAsync(string id, string workspaceId);
    }
}
