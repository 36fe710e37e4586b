using System.Net.Http.Json;
using System.Text.Json;
using TalvaTor.Shared.Models;

namespace TalvaTor.Backend.Tests;

/// <summary>Bots, an asset, runs, waits and history look-ups shared by the job tests.</summary>
public static class RunSetup
{
    public static async Task<string> BotAsync(HttpClient api, FakeRunner runner, string name)
        => (await (await api.PostAsJsonAsync("/api/bots", new { name, runnerId = runner.Id })).JsonAsync())
            .GetProperty("id").GetString()!;

    /// <summary>Workspace asset APP.URL with one value per environment (NORDEREN_ASSET_APP_URL).</summary>
    public static async Task AssetAsync(HttpClient api)
        => await (await api.PostAsJsonAsync("/api/assets", new
        {
            name = "URL", group = "APP", isCredential = false,
            valueProd = "prod-url", valueStaging = "staging-url", valueDev = "dev-url", description = ""
        })).JsonAsync();

    /// <summary>The runner's next job, waiting up to 10 s for a background worker to create it.</summary>
    public static async Task<(string Id, string TargetId, RunnerJobPayload Payload)> NextJobAsync(FakeRunner runner)
    {
        for (var i = 0; i < 100; i++, await Task.Delay(100))
            if (await runner.PollAsync() is { } job) return job;
        throw new TimeoutException("The runner got no job.");
    }

    /// <summary>Newest history row with this name.</summary>
    public static async Task<JsonElement> HistoryAsync(HttpClient api, string name)
        => (await (await api.GetAsync("/api/history")).JsonAsync()).EnumerateArray()
            .First(i => i.GetProperty("name").GetString() == name);

    /// <summary>Starts the bot on the runner and reports its end with the given result body.</summary>
    public static async Task<string> RunAsync(HttpClient client, FakeRunner runner, string botId, object result)
    {
        var run = await (await client.PostAsJsonAsync($"/api/bots/{botId}/run", new { runnerId = runner.Id })).JsonAsync();
        var jobId = run.GetProperty("jobId").GetString()!;
        var polled = await runner.PollAsync();
        Assert.Equal(jobId, polled?.Id);
        await runner.RunAsync(jobId, 0, extra: result);
        return jobId;
    }
}
