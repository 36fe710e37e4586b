using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using TalvaTor.Runner.Remote;
using TalvaTor.Runner.Services;
using TalvaTor.Tests.Common;

namespace TalvaTor.Runner.Tests;

/// <summary>
/// The real backend process, the dev user's API client, and one runner registered in it whose
/// config (in a temp XDG_CONFIG_HOME) points the runner's own classes at that backend.
/// </summary>
public sealed class RunnerHarness : IDisposable
{
    public BackendProcess Backend { get; } = new();
    public HttpClient Api { get; }
    public RemoteConfig Config { get; }
    public string RunnerId { get; }

    public RunnerHarness()
    {
        var home = Directory.CreateTempSubdirectory("talvator-runner-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        Api = Backend.SignInAsync().Result;
        var created = Json(Api.PostAsJsonAsync("/api/runners", new { name = "test-runner", description = "" }).Result);
        RunnerId = created.GetProperty("id").GetString()!;
        Config = new RemoteConfig { ServerUrl = Backend.Url, ApiKey = created.GetProperty("apiKey").GetString()!, RunnerName = "test-runner" };
    }

    public JobPoller NewPoller() =>
        new(Config, NullLogger.Instance, new PythonDepsInstaller(NullLogger<PythonDepsInstaller>.Instance,
                                                                new LibraryApprovalClient(Config, NullLogger.Instance)));

    /// <summary>Creates a bot on this runner with the given script saved in the backend.</summary>
    public async Task<string> CreateBotAsync(string name, string script)
    {
        var bot = Json(await Api.PostAsJsonAsync("/api/bots", new { name, runnerId = RunnerId }));
        var id = bot.GetProperty("id").GetString()!;
        Json(await Api.PutAsJsonAsync($"/api/bots/{id}/script", new { content = script }));
        return id;
    }

    public async Task<string> RunBotAsync(string botId) =>
        Json(await Api.PostAsJsonAsync($"/api/bots/{botId}/run", new { runnerId = RunnerId }))
            .GetProperty("jobId").GetString()!;

    public async Task<JsonElement> JobAsync(string botId, string jobId) =>
        Json(await Api.GetAsync($"/api/bots/{botId}/jobs/{jobId}"));

    public static JsonElement Json(HttpResponseMessage resp)
    {
        var body = resp.Content.ReadAsStringAsync().Result;
        Assert.True(resp.IsSuccessStatusCode, $"{(int)resp.StatusCode} {resp.RequestMessage?.RequestUri}: {body}");
        return JsonDocument.Parse(body).RootElement.Clone();
    }

    public void Dispose() => Backend.Dispose();
}
