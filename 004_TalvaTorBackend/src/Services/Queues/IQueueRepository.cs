/*
 * Declares workspace-scoped queue storage plus enabling and run requests. SetEnabledAsync takes no
 * workspace id, and EnqueueRunAsync takes queue id, name, workspace and an optional requester.
 */
using TalvaTor.Shared.Models;

namespace TalvaTor.Backend.Services.Queues
{
    public interface IQueueRepository
    {
        Task<List<BotQueue>> GetAllAsync(string workspaceId);
        Task<BotQueue?> GetByIdAsync(string id, string workspaceId);
        Task<BotQueue> SaveAsync(BotQueue queue);
        Task DeleteAsync(string id, string workspaceId);
        Task SetEnabledAsync(string id, bool enabled);
        Task EnqueueRunAsync(string queueId, string queueName, string workspaceId, string? requestedBy = null);
    }
}
