using System.Net.Http.Json;
using System.Text.Json;

namespace TalvaTor.Backend.Tests;

/// <summary>The sign-in and bot-run jobs on PostgreSQL: the same migrator and SQL as on SQLite.</summary>
public class PostgresTests : IClassFixture<PostgresBackendFactory>
{
    private readonly PostgresBackendFactory _factory;
    public PostgresTests(PostgresBackendFactory factory) => _factory = factory;

    [Fact]
    public async Task Dev_user_signs_in_on_a_migrated_postgres_database()
    {
        var client = await Api.SignInAsync(_factory);
        var db = await (await client.GetAsync("/api/health/db")).JsonAsync();
        Assert.Equal("postgres", db.GetProperty("database").GetString());
        Assert.Equal(JsonValueKind.Array, (await (await client.GetAsync("/api/bots")).JsonAsync()).ValueKind);
    }

    [Fact]
    public async Task Bot_saved_twice_keeps_its_earlier_version_and_runs_to_completion_on_postgres()
    {
        var client = await Api.SignInAsync(_factory);
        var runner = await FakeRunner.RegisterAsync(_factory, client);
        var bot = await (await client.PostAsJsonAsync("/api/bots", new { name = "pg-bot", runnerId = runner.Id })).JsonAsync();
        var botId = bot.GetProperty("id").GetString();
        await (await client.PutAsJsonAsync($"/api/bots/{botId}/script", new { content = "print('one')" })).JsonAsync();
        await (await client.PutAsJsonAsync($"/api/bots/{botId}/script", new { content = "print('two')" })).JsonAsync();

        var older = (await (await client.GetAsync($"/api/bots/{botId}/versions")).JsonAsync()).EnumerateArray().Single();
        var snapshot = await (await client.GetAsync($"/api/bots/{botId}/versions/{older.GetProperty("version").GetInt32()}")).JsonAsync();
        Assert.Equal("print('one')", snapshot.GetProperty("content").GetString());

        var run = await (await client.PostAsJsonAsync($"/api/bots/{botId}/run", new { runnerId = runner.Id })).JsonAsync();
        var job = (await runner.PollAsync())!.Value;
        Assert.Equal(run.GetProperty("jobId").GetString(), job.Id);
        await runner.RunAsync(job.Id, 0, "done");

        var status = await (await client.GetAsync($"/api/bots/{botId}/jobs/{job.Id}")).JsonAsync();
        Assert.Equal("Completed", status.GetProperty("status").GetString());
        var history = await (await client.GetAsync("/api/history")).JsonAsync();
        Assert.Contains(history.EnumerateArray(), h => h.GetProperty("id").GetString() == job.Id);
    }
}
