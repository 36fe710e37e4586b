/*
 * Declares runner storage. Runners are found by id, optionally within a workspace, or by API key
 * hash, and status updates record last seen time, hostname and platform.
 */
using TalvaTor.Shared.Models;

namespace TalvaTor.Backend.Services.Runners
{
    public interface IRunnerRepository
    {
        Task<List<Runner>> GetAllAsync(string? workspaceId = null);
        Task<Runner?> GetByIdAsync(string id, string? workspaceId = null);
        Task<Runner?> GetByApiKeyHashAsync(string hash);
        Task SaveAsync(Runner runner);
        Task DeleteAsync(string id);
        Task UpdateStatusAsync(string id, RunnerStatus status, DateTime lastSeen, string? hostname, string? platform);
    }
}
