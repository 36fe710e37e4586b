/*
 * Storage contract for bot assets: list all, list groups, save, delete by id.
 */
using TalvaTor.Studio.Modules.Assets.Models;

namespace TalvaTor.Studio.Modules.Assets.Services;

public interface IAssetRepository
{
    Task<List<BotAsset>> GetAllAsync();
    Task<List<string>> GetGroupsAsync();
    Task SaveAsync(BotAsset asset);
    Task DeleteAsync(string id);
}
