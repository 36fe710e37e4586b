/*
 * Declares trigger storage: workspace-scoped list, get and delete; a by-id lookup without a
 * workspace; enabled triggers by type or local to a runner; and updates to last-fired time and
 * enabled flag.
 */
using TalvaTor.Shared.Models;

namespace TalvaTor.Backend.Services.Triggers
{
    public interface ITriggerRepository
    {
        Task<List<Trigger>> GetAllAsync(string workspaceId);
        Task<List<Trigger>> GetEnabledByTypeAsync(TriggerType type);
        Task<List<Trigger>> GetEnabledLocalForRunnerAsync(string runnerId, string workspaceId);
        Task<Trigger?> GetByIdAsync(string id, string workspaceId);
        Task<Trigger?> GetByIdAsync(string id);
        Task<Trigger> SaveAsync(Trigger trigger);
        Task DeleteAsync(string id, string workspaceId);
        Task UpdateLastFiredAsync(string id, DateTime firedAt);
        Task SetEnabledAsync(string id, bool enabled);
    }
}
