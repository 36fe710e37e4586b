/*
 * Declares runner group storage and membership. Groups are listed per workspace, fetched by id
 * with an optional workspace id, and saved or deleted. Member methods list, add and remove runners
 * by group id and runner id, and every method accepts a cancellation token.
 */
using TalvaTor.Shared.Models;

namespace TalvaTor.Backend.Services.Runners
{
    public interface IRunnerGroupRepository
    {
        Task<List<RunnerGroup>> GetAllAsync(string workspaceId, CancellationToken ct = default);
        Task<RunnerGroup?>      GetByIdAsync(string id, string? workspaceId = null, CancellationToken ct = default);
        Task                    SaveAsync(RunnerGroup group, CancellationToken ct = default);
        Task                    DeleteAsync(string id, CancellationToken ct = default);

        Task<List<Runner>> GetMembersAsync(string groupId, CancellationToken ct = default);
        Task               AddMemberAsync(string groupId, string runnerId, CancellationToken ct = default);
        Task               RemoveMemberAsync(string groupId, string runnerId, CancellationToken ct = default);
    }
}
