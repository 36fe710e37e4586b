using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using TalvaTor.Shared.Auth;
using TalvaTor.Shared.Crypto;
using TalvaTor.Shared.Models;

namespace TalvaTor.Backend.Tests;

/// <summary>
/// Plays a runner against the backend's runner API (X-Api-Key): registered through
/// POST /api/runners, then polls, starts and reports jobs as the runner program does.
/// </summary>
public class FakeRunner
{
    private readonly HttpClient _http;
    private readonly string _keyHash;
    public string Id { get; }

    private FakeRunner(HttpClient http, string id, string apiKey)
    {
        _http = http;
        Id = id;
        _keyHash = RunnerApiKeyHelper.ComputeHash(apiKey);
        _http.DefaultRequestHeaders.Add("X-Api-Key", apiKey);
    }

    public static async Task<FakeRunner> RegisterAsync(BackendFactory factory, HttpClient signedIn, string name = "test-runner")
    {
        var created = await (await signedIn.PostAsJsonAsync("/api/runners", new { name, description = "" })).JsonAsync();
        var runner = new FakeRunner(factory.CreateClient(), created.GetProperty("id").GetString()!,
                                    created.GetProperty("apiKey").GetString()!);
        await runner.PingAsync();
        return runner;
    }

    /// <summary>Heartbeat with a Linux platform, as the runner sends it.</summary>
    public async Task PingAsync()
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, "/api/ping");
        req.Headers.Add("X-Hostname", "test-host");
        req.Headers.Add("X-Platform", "Unix 6.1 Linux");
        (await _http.SendAsync(req)).EnsureSuccessStatusCode();
    }

    /// <summary>The next pending job with its payload decrypted, or null when there is none.</summary>
    public async Task<(string Id, string TargetId, RunnerJobPayload Payload)?> PollAsync()
    {
        var resp = await _http.GetAsync("/api/jobs/pending");
        if (resp.StatusCode == HttpStatusCode.NoContent) return null;
        var job = await resp.JsonAsync();
        var plain = RunnerPayloadCrypto.TryDecrypt(job.GetProperty("payload").GetString()!, _keyHash);
        var payload = JsonSerializer.Deserialize<RunnerJobPayload>(plain, new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        return (job.GetProperty("id").GetString()!, job.GetProperty("targetId").GetString()!, payload);
    }

    /// <summary>The bot's script as the runner downloads it before a run.</summary>
    public Task<string> ArtifactAsync(string botId) => _http.GetStringAsync($"/api/runners/bots/{botId}/artifact");

    /// <summary>Starts the job and reports its end with the given exit code and output.</summary>
    public async Task RunAsync(string jobId, int exitCode, string log = "", object? extra = null)
    {
        (await _http.PostAsJsonAsync($"/api/jobs/{jobId}/start", new { })).EnsureSuccessStatusCode();
        var body = extra ?? new { exitCode, logTail = log };
        await (await _http.PostAsJsonAsync($"/api/jobs/{jobId}/result", body)).JsonAsync();
    }

    /// <summary>Posts only the result body, as the runner's retry of a timed-out result post does.</summary>
    public async Task ResultAsync(string jobId, object body)
        => await (await _http.PostAsJsonAsync($"/api/jobs/{jobId}/result", body)).JsonAsync();
}
