using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TalvaTor.Studio.Services.Api;

/// <summary>
/// Bot registry operations. A "bot" is the unit the Runner downloads and executes.
/// </summary>
public class BotsApi
{
    /// <summary>
    /// Shared client; every method here is a thin wrapper that passes the caller's cancellation
    /// token straight through.
    /// </summary>
    private readonly ApiClient _api;
    public BotsApi(ApiClient api) => _api = api;

    /// <summary>Real platform call: POST /api/bots.</summary>
    public Task<BotDto> CreateAsync(string name, string? runnerId = null, string? automationKind = null, CancellationToken ct = default)
        => _api.PostAsync<BotDto>("/api/bots", new { name, runnerId, automationKind }, ct);

    /// <summary>Real platform call: POST /api/bots/{id}/artifact.</summary>
    public Task<BotDto> UploadArtifactAsync(string botId, string filePath, CancellationToken ct = default)
        => _api.UploadFileAsync<BotDto>($"/api/bots/{botId}/artifact", filePath, ct: ct);

    /// <summary>Real platform call: POST /api/bots/{id}/publish.</summary>
    public Task<BotDto> PublishAsync(string botId, string scriptContent, string sessionJson, CancellationToken ct = default)
        => _api.PostAsync<BotDto>($"/api/bots/{botId}/publish",
            new { scriptContent, sessionJson }, ct);

    /// <summary>Real platform call: PUT /api/bots/{id}/session.</summary>
    public Task UploadSessionAsync(string botId, string sessionJson, CancellationToken ct = default)
        => _api.PutAsync<object>($"/api/bots/{botId}/session", new { json = sessionJson, available = true }, ct);

    /// <summary>Real platform call: GET /api/bots.</summary>
    public Task<List<BotDto>> ListAsync(CancellationToken ct = default)
        => _api.GetAsync<List<BotDto>>("/api/bots", ct);

    /// <summary>Real platform call: GET /api/bots/{id}/session.</summary>
    public Task<BotSessionResult> GetSessionAsync(string botId, CancellationToken ct = default)
        => _api.GetAsync<BotSessionResult>($"/api/bots/{botId}/session", ct);

    /// <summary>Real platform call: PUT /api/bots/{id}/session.</summary>
    public Task SaveSessionAsync(string botId, string sessionJson, CancellationToken ct = default)
        => _api.PutAsync<object>($"/api/bots/{botId}/session", new { json = sessionJson, available = true }, ct);

    /// <summary>Real platform call: GET /api/bots/{id}/versions.</summary>
    public Task<List<BotVersionDto>> ListVersionsAsync(string botId, CancellationToken ct = default)
        => _api.GetAsync<List<BotVersionDto>>($"/api/bots/{botId}/versions", ct);

    /// <summary>Real platform call: GET /api/bots/{id}/versions/{version}/session.</summary>
    public Task<BotSessionResult> GetVersionSessionAsync(string botId, int version, CancellationToken ct = default)
        => _api.GetAsync<BotSessionResult>($"/api/bots/{botId}/versions/{version}/session", ct);
}

/// <summary>
/// Platform response for bot create, artifact upload and publish. Empty strings stand in for absent
/// text fields so callers need no null checks.
/// </summary>
public class BotDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string ArtifactBackend { get; set; } = "";
    public string RunnerId { get; set; } = "";
    public string AutomationKind { get; set; } = "";
    /// <summary>
    /// Not set by anything shown here; it comes only from the server's response.
    /// </summary>
    public int ArtifactVersion { get; set; }
}

/// <summary>
/// Real platform response: GET /api/bots/{id}/session.
/// </summary>
public class BotSessionResult
{
    /// <summary>
    /// When false, Json is not meant to be read; it keeps its empty default unless the server sends
    /// a value.
    /// </summary>
    public bool Available { get; set; }
    public string Json { get; set; } = "";
}

/// <summary>Real platform response shape: one GET /api/bots/{id}/versions item.</summary>
public class BotVersionDto
{
    public int Version { get; set; }
    /// <summary>
    /// Parsed as System.Text.Json reads it, so any offset or zone in the server value decides the
    /// resulting Kind.
    /// </summary>
    public DateTime SavedAt { get; set; }
    public bool HasSession { get; set; }
}
