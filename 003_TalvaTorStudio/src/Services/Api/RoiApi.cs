/*
 * Posts per-action counts to the platform's ROI estimate endpoint under the key actionCounts and
 * returns the estimated seconds saved, wrapped in EstimateRoiResponse.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TalvaTor.Studio.Services.Api;

public record EstimateRoiResponse(double SecondsSaved);

public class RoiApi
{
    private readonly ApiClient _api;
    public RoiApi(ApiClient api) => _api = api;

    /// <summary>Real platform call: POST /api/roi/estimate.</summary>
    public Task<EstimateRoiResponse> EstimateAsync(Dictionary<string, int> actionCounts, CancellationToken ct = default)
        => _api.PostAsync<EstimateRoiResponse>("/api/roi/estimate", new { actionCounts }, ct);
}
