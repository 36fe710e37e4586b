/*
 * Implements IAssetRepository by converting BotAsset to and from the API's AssetDto and
 * SaveAssetRequest types through AssetsApi. Null list results from the API become empty lists.
 * SaveAsync chooses between create and update from the length of the asset's Id.
 */
using TalvaTor.Studio.Modules.Assets.Models;
using TalvaTor.Studio.Services.Api;

namespace TalvaTor.Studio.Modules.Assets.Services;

/// <summary>
/// Asset repository that delegates to the Orchestrator API.
/// </summary>
public class AssetApiRepository : IAssetRepository
{
    private readonly AssetsApi _api;

    public AssetApiRepository(AssetsApi api) => _api = api;

    public async Task<List<BotAsset>> GetAllAsync()
    {
        var dtos = await _api.ListAsync();
        // A null result from ListAsync gives an empty list, not null.
        return dtos?.Select(ToModel).ToList() ?? [];
    }

    public async Task<List<string>> GetGroupsAsync()
        => await _api.GroupsAsync() ?? [];

    public async Task SaveAsync(BotAsset asset)
    {
        // The request carries no Id or timestamps; on update the Id travels as the separate
        // UpdateAsync argument.
        var req = new SaveAssetRequest
        {
            Name         = asset.Name,
            Group        = asset.Group,
            IsCredential = asset.IsCredential,
            ValueProd    = asset.ValueProd,
            ValueStaging = asset.ValueStaging,
            ValueDev     = asset.ValueDev,
            Description  = asset.Description
        };

        // An empty Id or one shorter than 8 characters counts as not yet stored. For example, ""
        // or "tmp1" go to CreateAsync, while a 36-character GUID string goes to UpdateAsync.
        if (string.IsNullOrEmpty(asset.Id) || asset.Id.Length < 8)
        {
            var created = await _api.CreateAsync(req);
            // The server's Id is written back onto the caller's object, so saving the same object
            // again updates it. If CreateAsync returns null, the Id is left unchanged.
            if (created != null) asset.Id = created.Id;
        }
        else
        {
            await _api.UpdateAsync(asset.Id, req);
        }
    }

    public Task DeleteAsync(string id) => _api.DeleteAsync(id);

    /// <summary>
    /// CreatedAt and UpdatedAt are not copied from the DTO, so they keep the time at which the
    /// mapping ran.
    /// </summary>
    private static BotAsset ToModel(AssetDto dto) => new()
    {
        Id           = dto.Id,
        Name         = dto.Name,
        Group        = dto.Group,
        IsCredential = dto.IsCredential,
        ValueProd    = dto.ValueProd,
        ValueStaging = dto.ValueStaging,
        ValueDev     = dto.ValueDev,
        Description  = dto.Description,
    };
}
