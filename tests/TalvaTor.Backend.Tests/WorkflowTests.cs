using System.Net.Http.Json;
using System.Text.Json;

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
        var setupApi = await Api.SignInAsync(_factory);
        await RunSetup.AssetAsync(setupApi);
        var (api, runner, bots, execId) = await RunAsync("wf-ok", "Staging");

        var first = await RunSetup.NextJobAsync(runner);
        Assert.Equal(bots[0], first.TargetId);
        Assert.Equal("hello", first.Payload.EnvVars["WORKFLOW_VAR_GREETING"]);
        Assert.Equal("staging-url", first.Payload.EnvVars["NORDEREN_ASSET_APP_URL"]);

        Assert.Equal([bots[1]], await PlayAsync(runner, 0));
        Assert.Equal("Completed", await StatusAsync(api, execId));
        var exec = await (await api.GetAsync($"/api/workflows/executions/{execId}")).JsonAsync();
        Assert.Contains("[INFO] Workflow completed successfully.", exec.GetProperty("logTail").GetString());
        var history = await RunSetup.HistoryAsync(api, "wf-ok");
        Assert.Equal("Workflow", history.GetProperty("sourceType").GetString());
        Assert.Equal("Completed", history.GetProperty("status").GetString());
    }

    [Fact]
    public async Task Failure_of_A_runs_C()
    {
        var (api, runner, bots, execId) = await RunAsync("wf-fail", "Dev");
        Assert.Equal([bots[2]], await PlayAsync(runner, 1));
        Assert.Equal("Completed", await StatusAsync(api, execId));
    }

    [Fact]
    public async Task A_queue_node_whose_first_item_is_Continue_runs_both_items_then_the_next_node()
    {
        var api = await Api.SignInAsync(_factory);
        var runner = await FakeRunner.RegisterAsync(_factory, api, "wf-queue");
        var bots = new string[3];
        for (var i = 0; i < 3; i++) bots[i] = await RunSetup.BotAsync(api, runner, $"wf-queue-{i}");
        var queue = await (await api.PostAsJsonAsync("/api/queues", new
        {
            name = "wf-queue",
            items = new[] { "GoNext", "StopQueue" }.Select((onFailure, i) => new
                { itemType = "Bot", botId = bots[i], botName = "q", botFilePath = "bot.py", runnerId = runner.Id, onFailure })
        })).JsonAsync();
        var wf = await (await api.PostAsJsonAsync("/api/workflows", new
        {
            name = "wf-queue",
            content = new
            {
                nodes = new object[] { new { id = "Q", nodeType = "queue", queueId = queue.GetProperty("id").GetString() },
                                       new { id = "B", nodeType = "bot", botId = bots[2], runnerId = runner.Id } },
                edges = new[] { new { sourceNodeId = "Q", targetNodeId = "B", connectionType = "Success" } }
            }
        })).JsonAsync();
        var run = await (await api.PostAsJsonAsync($"/api/workflows/{wf.GetProperty("id").GetString()}/run",
            new { assetEnvironment = "Dev" })).JsonAsync();

        var ran = new List<string>();
        for (var i = 0; i < 3; i++)
        {
            var job = await RunSetup.NextJobAsync(runner);
            ran.Add(job.TargetId);
            await runner.RunAsync(job.Id, 0);
        }
        Assert.Equal(bots, ran);
        Assert.Equal("Completed", await StatusAsync(api, run.GetProperty("executionId").GetString()!));
    }

    [Fact]
    public async Task A_loop_of_nodes_that_run_nothing_fails_the_run_whether_it_comes_first_or_after_a_bot()
    {
        var api = await Api.SignInAsync(_factory);
        var runner = await FakeRunner.RegisterAsync(_factory, api, "wf-loop");
        var bot = await RunSetup.BotAsync(api, runner, "wf-loop-A");
        object Edge(string from, string to) => new { sourceNodeId = from, targetNodeId = to, connectionType = "Success" };
        async Task<JsonElement> RunAsync(object first)
        {
            var wf = await (await api.PostAsJsonAsync("/api/workflows", new
            {
                name = "wf-loop",
                content = new
                {
                    nodes = new[] { first, new { id = "X", nodeType = "wait" }, new { id = "Y", nodeType = "wait" } },
                    edges = new[] { Edge("F", "X"), Edge("X", "Y"), Edge("Y", "X") }
                }
            })).JsonAsync();
            return await (await api.PostAsJsonAsync($"/api/workflows/{wf.GetProperty("id").GetString()}/run",
                new { assetEnvironment = "Dev" })).JsonAsync();
        }

        var noBot = await RunAsync(new { id = "F", nodeType = "start" });
        Assert.Equal("Failed", noBot.GetProperty("status").GetString());

        var afterBot = await RunAsync(new { id = "F", nodeType = "bot", botId = bot, runnerId = runner.Id });
        await runner.RunAsync((await RunSetup.NextJobAsync(runner)).Id, 0);
        Assert.Equal("Failed", await StatusAsync(api, afterBot.GetProperty("executionId").GetString()!));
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
