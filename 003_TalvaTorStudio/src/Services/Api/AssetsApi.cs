/*
 * Maps asset operations onto backend routes through ApiClient, covering the workspace's global
 * assets and each bot's private assets. The two sets use parallel routes, create, update and
 * delete, with the bot id placed in the path for private ones. Errors from ApiClient are not
 * caught, so callers see SessionExpiredException on a 401 and HttpRequestException on any other
 * failure.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TalvaTor.Studio.Services.Api;

public class AssetsApi
{
    private readonly ApiClient _api;

    public AssetsApi(ApiClient api) => _api = api;

    public Task<List<AssetDto>?> ListAsync(CancellationToken ct = default)
        => _api.GetAsync<List<AssetDto>>("/api/assets", ct);

    public Task<List<string>?> GroupsAsync(CancellationToken ct = default)
        => _api.GetAsync<List<string>>("/api/assets/groups", ct);

    /// <summary>
    /// Create and update both send SaveAssetRequest, which has no Id, so update takes the id from
    /// the route.
    /// </summary>
    public Task<AssetDto?> CreateAsync(SaveAssetRequest req, CancellationToken ct = default)
        => _api.PostAsync<AssetDto>("/api/assets", req, ct);

    public Task<AssetDto?> UpdateAsync(string id, SaveAssetRequest req, CancellationToken ct = default)
        => _api.PutAsync<AssetDto>($"/api/assets/{id}", req, ct);

    public Task DeleteAsync(string id, CancellationToken ct = default)
        => _api.DeleteAsync($"/api/assets/{id}", ct);

    /// <summary>
    /// Bot-private routes mirror the global ones under /api/bots/{botId}/private-assets.
    /// </summary>
    public Task<List<AssetDto>?> ListForBotAsync(string botId, CancellationToken ct = default)
        => _api.GetAsync<List<AssetDto>>($"/api/bots/{botId}/private-assets", ct);

    public Task<AssetDto?> CreateForBotAsync(string botId, SaveAssetRequest req, CancellationToken ct = default)
        => _api.PostAsync<AssetDto>($"/api/bots/{botId}/private-assets", req, ct);

    public Task<AssetDto?> UpdateForBotAsync(string botId, string assetId, SaveAssetRequest req, CancellationToken ct = default)
        => _api.PutAsync<AssetDto>($"/api/bots/{botId}/private-assets/{assetId}", req, ct);

    public Task DeleteForBotAsync(string botId, string assetId, CancellationToken ct = default)
        => _api.DeleteAsync($"/api/bots/{botId}/private-assets/{assetId}", ct);
}

/// <summary>
/// An asset as the backend returns it, with one value for each of the three environments.
/// </summary>
public class AssetDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Group { get; set; } = "";
    public bool IsCredential { get; set; }

    /// <summary>Group.Name as referenced in ${Group.Name} templates.</summary>
    public string FullRef => $"{Group}.{Name}";

    /// <summary>True only for a bot's private asset; false for a global asset.</summary>
    public bool IsBotExclusive { get; set; }
    /// <summary>
    /// Prod, staging and dev values are held side by side, and nothing here picks one of them.
    /// </summary>
    public string ValueProd { get; set; } = "";
    public string ValueStaging { get; set; } = "";
    public string ValueDev { get; set; } = "";
    public string Description { get; set; } = "";
}

public class SaveAssetRequest
{
    public string Name { get; set; } = "";
    /// <summary>
    /// Group is serialized as "GLOBAL" unless the caller sets it.
    /// </summary>
    public string Group { get; set; } = "GLOBAL";
    public bool IsCredential { get; set; }
    public string ValueProd { get; set; } = "";
    public string ValueStaging { get; set; } = "";
    public string ValueDev { get; set; } = "";
    public string Description { get; set; } = "";
}
