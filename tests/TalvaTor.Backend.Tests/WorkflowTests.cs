using System.Net.Http.Json;

namespace TalvaTor.Backend.Tests;

public class WorkflowTests : IClassFixture<BackendFactory>
{
    private readonly BackendFactory _factory;
    public WorkflowTests(BackendFactory factory) => _factory = factory;

    /// <summary>Workflow A →(success) B, A →(failure) C with variable greeting=hello, run in env.</summary>
    private async Task<(HttpClient Api, FakeRunner Runner, string[] Bots, string ExecId)> RunAsync(string name, string env)
    {
        var api = await Api.SignInAsync(_factory);
        var runner = await FakeRunner.RegisterAsync(_factory, api, name);
        var bots = new[] { "A", "B", "C" };
        for (var i = 0; i < 3; i++) bots[i] = await RunSetup.BotAsync(api, runner, $"{name}-{bots[i]}");
        object Node(string id, string bot) => new { id, nodeType = "bot", botId = bot, runnerId = runner.Id };
        object Edge(string to, string type) => new { sourceNodeId = "A", targetNodeId = to, connectionType = type };
        var wf = await (await api.PostAsJsonAsync("/api/workflows", new
        {
            name,
            content = new
            {
                nodes = new[] { Node("A", bots[0]), Node("B", bots[1]), Node("C", bots[2]) },
                edges = new[] { Edge("B", "Success"), Edge("C", "Failure") },
                variables = new[] { new { name = "greeting", type = "string", initialValue = "hello" } }
            }
        })).JsonAsync();
        var run = await (await api.PostAsJsonAsync($"/api/workflows/{wf.GetProperty("id").GetString()}/run",
            new { assetEnvironment = env })).JsonAsync();
        return (api, runner, bots, run.GetProperty("executionId").GetString()!);
    }

    /// <summary>Runs A with the given exit code, then whatever follows with 0; returns the bots run after A.</summary>
    private static async Task<List<string>> PlayAsync(FakeRunner runner, int exitOfA)
    {
        await runner.RunAsync((await RunSetup.NextJobAsync(runner)).Id, exitOfA);
        var next = new List<string>();
        while (await runner.PollAsync() is { } job) { next.Add(job.TargetId); await runner.RunAsync(job.Id, 0); }
        return next;
    }

    private static async Task<string> StatusAsync(HttpClient api, string execId)
        => (await (await api.GetAsync($"/api/workflows/executions/{execId}")).JsonAsync()).GetProperty("status").GetString()!;

    [Fact]
    public async Task Success_runs_B_with_the_workflow_variables_and_the_Staging_environment_and_shows_in_history()
    {
        var api0 = await Api.SignInAsync(_factory);
        await RunSetup.AssetAsync(api0);
        var (api, runner, bots, execId) = await RunAsync("wf-ok", "Staging");

        var first = await RunSetup.NextJobAsync(runner);
        Assert.Equal(bots[0], first.TargetId);
        Assert.Equal("hello", first.Payload.EnvVars["WORKFLOW_VAR_GREETING"]);
        Assert.Equal("staging-url", first.Payload.EnvVars["NORDEREN_ASSET_APP_URL"]);

        Assert.Equal([bots[1]], await PlayAsync(runner, 0));
        Assert.Equal("Completed", await StatusAsync(api, execId));
        var history = await RunSetup.HistoryAsync(api, "wf-ok");
        Assert.Equal("Workflow", history.GetProperty("sourceType").GetString());
        Assert.Equal("Completed", history.GetProperty("status").GetString());
        Assert.Equal(2, history.GetProperty("children").GetArrayLength());
    }

    [Fact]
    public async Task Failure_of_A_runs_C()
    {
        var (api, runner, bots, execId) = await RunAsync("wf-fail", "Dev");
        Assert.Equal([bots[2]], await PlayAsync(runner, 1));
        Assert.Equal("Completed", await StatusAsync(api, execId));
    }

    [Fact]
    public async Task Cancel_stops_the_run()
    {
        var (api, runner, _, execId) = await RunAsync("wf-cancel", "Dev");
        await RunSetup.NextJobAsync(runner);
        await (await api.PostAsync($"/api/workflows/executions/{execId}/cancel", null)).JsonAsync();
        Assert.Null(await runner.PollAsync());
        Assert.Equal("Cancelled", await StatusAsync(api, execId));
    }
}
