/*
 * Workspace-scoped persistence for Asset records. Every read and delete takes a workspace id, and
 * listings can be filtered by bot or reduced to group names.
 */
using TalvaTor.Shared.Models;

namespace TalvaTor.Backend.Services.Assets;

public interface IAssetRepository
{
    Task<List<Asset>> GetAllAsync(string workspaceId);
    Task<List<Asset>> GetForBotAsync(string workspaceId, string botId);
    Task<List<string>> GetGroupsAsync(string workspaceId);
    Task<Asset?> GetByIdAsync(string id, string workspaceId);
    Task<Asset> SaveAsync(Asset asset);
    Task DeleteAsync(string id, string workspaceId);
}
