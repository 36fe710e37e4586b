using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using TalvaTor.Backend.Infrastructure.Database;

namespace TalvaTor.Backend.Tests;

public class QueueTests : IClassFixture<BackendFactory>
{
    private readonly BackendFactory _factory;
    public QueueTests(BackendFactory factory) => _factory = factory;

    /// <summary>A runner, one bot per item and a queue of them in the given environment, then run.</summary>
    private async Task<(FakeRunner Runner, string[] Bots)> RunQueueAsync(HttpClient api, string name, string env,
        params (string OnFailure, int Retry)[] items)
    {
        var runner = await FakeRunner.RegisterAsync(_factory, api, name);
        var bots = new string[items.Length];
        for (var i = 0; i < items.Length; i++) bots[i] = await RunSetup.BotAsync(api, runner, $"{name}-{i + 1}");
        var queue = await (await api.PostAsJsonAsync("/api/queues", new
        {
            name, assetEnvironment = env,
            items = items.Select((it, i) => new
            {
                itemType = "Bot", botId = bots[i], botName = $"{name}-{i + 1}", botFilePath = "bot.py",
                runnerId = runner.Id, runnerName = name, onFailure = it.OnFailure, retryCount = it.Retry
            })
        })).JsonAsync();
        (await api.PostAsync($"/api/queues/{queue.GetProperty("id").GetString()}/run", null)).EnsureSuccessStatusCode();
        return (runner, bots);
    }

    private static async Task<string> StatusAsync(HttpClient api, string name)
        => (await RunSetup.HistoryAsync(api, name)).GetProperty("status").GetString()!;

    [Fact]
    public async Task StopQueue_retries_the_failing_bot_then_fails_without_the_third_and_passes_the_environment()
    {
        var api = await Api.SignInAsync(_factory);
        await RunSetup.AssetAsync(api);
        var (runner, bots) = await RunQueueAsync(api, "stop", "Staging", ("StopQueue", 1), ("StopQueue", 1), ("StopQueue", 1));

        var ran = new List<string>();
        foreach (var exit in new[] { 0, 1, 1 })
        {
            var job = await RunSetup.NextJobAsync(runner);
            Assert.Equal("staging-url", job.Payload.EnvVars["NORDEREN_ASSET_APP_URL"]);
            ran.Add(job.TargetId);
            await runner.RunAsync(job.Id, exit);
        }
        Assert.Equal(new[] { bots[0], bots[1], bots[1] }, ran);
        Assert.Null(await runner.PollAsync());
        var exec = await RunSetup.HistoryAsync(api, "stop");
        Assert.Equal("Failed", exec.GetProperty("status").GetString());
        Assert.Equal(3, exec.GetProperty("children").GetArrayLength());
    }

    [Fact]
    public async Task GoNext_from_the_web_is_Continue_and_every_bot_runs_despite_a_failure()
    {
        var api = await Api.SignInAsync(_factory);
        var (runner, bots) = await RunQueueAsync(api, "gonext", "Dev", ("StopQueue", 0), ("GoNext", 1), ("GoNext", 1));

        var ran = new List<string>();
        foreach (var exit in new[] { 0, 1, 0 })
        {
            var job = await RunSetup.NextJobAsync(runner);
            ran.Add(job.TargetId);
            await runner.RunAsync(job.Id, exit);
        }
        Assert.Equal(bots, ran);
        Assert.Null(await runner.PollAsync());
        Assert.Equal("Completed", await StatusAsync(api, "gonext"));
    }

    [Theory]
    [InlineData("Workflow", 1, "Completed")]
    [InlineData("Bot", 0, "Failed")]
    public async Task A_Continue_item_that_starts_no_job_lets_the_next_item_run_at_most_once(string middleType, int laterJobs, string status)
    {
        var api = await Api.SignInAsync(_factory);
        var name = $"nojob-{middleType}";
        var runner = await FakeRunner.RegisterAsync(_factory, api, name);
        var gone = await FakeRunner.RegisterAsync(_factory, api, $"{name}-gone");
        var bot = await RunSetup.BotAsync(api, runner, name);
        object Item(string itemType, string runnerId, string onFailure)
            => new { itemType, botId = bot, botName = name, botFilePath = "bot.py", runnerId, runnerName = name, onFailure };
        var queue = await (await api.PostAsJsonAsync("/api/queues", new
        {
            name, items = new[] { Item("Bot", runner.Id, "StopQueue"), Item(middleType, gone.Id, "GoNext"), Item("Bot", runner.Id, "StopQueue") }
        })).JsonAsync();
        (await api.DeleteAsync($"/api/runners/{gone.Id}")).EnsureSuccessStatusCode();
        (await api.PostAsync($"/api/queues/{queue.GetProperty("id").GetString()}/run", null)).EnsureSuccessStatusCode();

        await runner.RunAsync((await RunSetup.NextJobAsync(runner)).Id, 0);
        var later = 0;
        while (await runner.PollAsync() is { } job) { later++; await runner.RunAsync(job.Id, 0); }
        Assert.Equal(laterJobs, later);
        Assert.Equal(status, await StatusAsync(api, name));
    }

    [Fact]
    public async Task Cancel_stops_a_running_queue()
    {
        var api = await Api.SignInAsync(_factory);
        var (runner, _) = await RunQueueAsync(api, "cancel", "Dev", ("StopQueue", 0), ("StopQueue", 0));
        await RunSetup.NextJobAsync(runner);

        var execId = (await RunSetup.HistoryAsync(api, "cancel")).GetProperty("id").GetString();
        await (await api.PostAsync($"/api/queues/executions/{execId}/cancel", null)).JsonAsync();

        Assert.Null(await runner.PollAsync());
        Assert.Equal("Cancelled", await StatusAsync(api, "cancel"));
    }

    [Fact]
    public async Task Resume_continues_a_queue_paused_by_a_failure()
    {
        var api = await Api.SignInAsync(_factory);
        var (runner, bots) = await RunQueueAsync(api, "pause", "Dev", ("Pause", 0), ("StopQueue", 0));
        await runner.RunAsync((await RunSetup.NextJobAsync(runner)).Id, 1);
        Assert.Null(await runner.PollAsync());

        var exec = await RunSetup.HistoryAsync(api, "pause");
        Assert.Equal("Paused", exec.GetProperty("status").GetString());
        await (await api.PostAsync($"/api/queues/executions/{exec.GetProperty("id").GetString()}/resume", null)).JsonAsync();

        var last = "";
        while (await runner.PollAsync() is { } job) { last = job.TargetId; await runner.RunAsync(job.Id, 0); }
        Assert.Equal(bots[1], last);
        Assert.Equal("Completed", await StatusAsync(api, "pause"));
    }

    [Fact]
    public async Task A_dry_run_is_not_counted_as_an_execution()
    {
        var api = await Api.SignInAsync(_factory);
        var runner = await FakeRunner.RegisterAsync(_factory, api, "dry");
        var bot = await RunSetup.BotAsync(api, runner, "dry");
        var counts = new List<long>();
        foreach (var dry in new[] { true, false })
        {
            counts.Add(await CountedExecutionsAsync());
            await (await api.PostAsJsonAsync($"/api/bots/{bot}/run", new { runnerId = runner.Id, isDryRun = dry })).JsonAsync();
            var job = await RunSetup.NextJobAsync(runner);
            Assert.Equal(dry, job.Payload.IsDryRun);
            await runner.RunAsync(job.Id, 0);
        }
        counts.Add(await CountedExecutionsAsync());
        Assert.Equal(new[] { counts[0], counts[0], counts[0] + 1 }, counts);
    }

    /// <summary>Executions waiting in the usage outbox to be reported to the cloud.</summary>
    private async Task<long> CountedExecutionsAsync()
    {
        await using var conn = await _factory.Services.GetRequiredService<IDbConnectionFactory>().OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COALESCE(SUM(count), 0) FROM usage_report_outbox";
        return Convert.ToInt64(await cmd.ExecuteScalarAsync());
    }
}
