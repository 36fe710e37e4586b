using System.Net;
using System.Net.Http.Json;

namespace TalvaTor.Backend.Tests;

/// <summary>
/// The web pages' jobs through the API calls they make, each body with the field names the page
/// sends (001_TalvaTorWeb/src/Pages) and each answer read by the names the page reads.
/// </summary>
public class WebPageTests : IClassFixture<BackendFactory>
{
    private readonly BackendFactory _factory;
    public WebPageTests(BackendFactory factory) => _factory = factory;

    private static async Task<string> IdAsync(Task<HttpResponseMessage> call)
        => (await (await call).JsonAsync()).GetProperty("id").GetString()!;

    [Fact]
    public async Task Runner_group_takes_a_runner_as_member_and_an_empty_name_saves_nothing()
    {
        var api = await Api.SignInAsync(_factory);
        var runner = await FakeRunner.RegisterAsync(_factory, api, "rg-runner");
        var group = await IdAsync(api.PostAsJsonAsync("/api/runner-groups", new { name = "Pool", description = "" }));
        (await api.PostAsJsonAsync($"/api/runner-groups/{group}/members", new { runnerId = runner.Id })).EnsureSuccessStatusCode();

        var empty = await api.PostAsJsonAsync("/api/runner-groups", new { name = " ", description = "" });
        Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
        var groups = (await (await api.GetAsync("/api/runner-groups")).JsonAsync()).EnumerateArray().ToList();
        Assert.Equal(["Pool"], groups.Select(g => g.GetProperty("name").GetString()));
        Assert.Equal("rg-runner", groups[0].GetProperty("members")[0].GetProperty("name").GetString());
    }

    [Fact]
    public async Task Script_saved_twice_restores_the_first_version_and_lists_its_imports()
    {
        var api = await Api.SignInAsync(_factory);
        var bot = await IdAsync(api.PostAsJsonAsync("/api/bots", new { name = "script-bot" }));
        foreach (var content in new[] { "import openpyxl\nprint('one')", "print('two')" })
            (await api.PutAsJsonAsync($"/api/bots/{bot}/script", new { content })).EnsureSuccessStatusCode();

        var first = (await (await api.GetAsync($"/api/bots/{bot}/versions")).JsonAsync())[0].GetProperty("version").GetInt32();
        (await api.PostAsync($"/api/bots/{bot}/versions/{first}/restore", null)).EnsureSuccessStatusCode();

        var script = await (await api.GetAsync($"/api/bots/{bot}/script")).JsonAsync();
        Assert.Equal("import openpyxl\nprint('one')", script.GetProperty("content").GetString());
        var deps = await (await api.GetAsync($"/api/bots/{bot}/dependencies")).JsonAsync();
        Assert.Equal(["openpyxl"], deps.GetProperty("packages").EnumerateArray().Select(p => p.GetString()));
    }

    [Fact]
    public async Task Property_map_save_keeps_the_session_a_private_asset_is_listed_and_deleted_bots_are_gone()
    {
        var api = await Api.SignInAsync(_factory);
        var bot = await IdAsync(api.PostAsJsonAsync("/api/bots", new { name = "map-bot" }));
        var imported = await IdAsync(api.PostAsJsonAsync("/api/bots/import",
            new { name = "imported", botFilePath = "/opt/bots/imported.py", runnerId = (string?)null }));

        var recorded = """{"url":"https://example.test","interactions":[{"type":"click","selectors":["#login"],"actionLabel":"Log in"}]}""";
        (await api.PutAsJsonAsync($"/api/bots/{bot}/session", new { Json = recorded, Available = true })).EnsureSuccessStatusCode();
        var edited = recorded.Replace("Log in", "Press login");
        (await api.PutAsJsonAsync($"/api/bots/{bot}/session", new { Json = edited, Available = true })).EnsureSuccessStatusCode();
        var session = await (await api.GetAsync($"/api/bots/{bot}/session")).JsonAsync();
        Assert.True(session.GetProperty("available").GetBoolean());
        Assert.Equal(edited, session.GetProperty("json").GetString());

        await (await api.PostAsJsonAsync($"/api/bots/{bot}/private-assets", new
        {
            name = "TOKEN", group = "CRM", isCredential = false, valueProd = "p", valueStaging = "", valueDev = "d", description = "",
        })).JsonAsync();
        var asset = (await (await api.GetAsync($"/api/bots/{bot}/private-assets")).JsonAsync())[0];
        Assert.Equal(("CRM", "TOKEN", "d"), (asset.GetProperty("group").GetString(), asset.GetProperty("name").GetString(),
            asset.GetProperty("valueDev").GetString()));

        foreach (var id in new[] { bot, imported })
        {
            (await api.DeleteAsync($"/api/bots/{id}")).EnsureSuccessStatusCode();
            Assert.Equal(HttpStatusCode.NotFound, (await api.GetAsync($"/api/bots/{id}")).StatusCode);
        }
    }

    [Fact]
    public async Task Queue_enable_toggle_library_approval_and_the_audit_list()
    {
        var api = await Api.SignInAsync(_factory);
        var queue = await IdAsync(api.PostAsJsonAsync("/api/queues", new
        {
            name = "toggled", description = (string?)null, isEnabled = true, assetEnvironment = "Dev", items = Array.Empty<object>(),
        }));
        foreach (var enabled in new[] { false, true })
        {
            (await api.PutAsJsonAsync($"/api/queues/{queue}/enabled", new { enabled })).EnsureSuccessStatusCode();
            Assert.Equal(enabled, (await (await api.GetAsync($"/api/queues/{queue}")).JsonAsync()).GetProperty("isEnabled").GetBoolean());
        }

        var lib = await IdAsync(api.PostAsJsonAsync("/api/libraries", new { ImportName = "tabulate", PipPackage = "tabulate", VersionRange = "" }));
        foreach (var (action, status) in new[] { ("reject", "Rejected"), ("approve", "Approved") })
        {
            (await api.PutAsJsonAsync($"/api/libraries/{lib}/{action}", new { })).EnsureSuccessStatusCode();
            var listed = (await (await api.GetAsync("/api/libraries")).JsonAsync()).EnumerateArray()
                .Single(l => l.GetProperty("id").GetString() == lib);
            Assert.Equal(status, listed.GetProperty("status").GetString());
        }

        HttpResponseMessage audit = null!;
        for (var i = 0; i < 50; i++, await Task.Delay(100))
        {
            audit = await api.GetAsync("/api/audit?limit=25&offset=0&entityType=Queue&action=CREATE&entityName=toggled");
            if ((await audit.JsonAsync()).GetArrayLength() > 0) break;
        }
        var entry = (await audit.JsonAsync())[0];
        Assert.Equal(("dev@devseed.example", "Queue"), (entry.GetProperty("userEmail").GetString(), entry.GetProperty("entityType").GetString()));
        Assert.Equal("1", audit.Headers.GetValues("X-Total-Count").Single());
    }

    [Fact]
    public async Task Workflow_with_two_linked_bot_nodes_reads_back_and_a_run_without_nodes_reports_its_error()
    {
        var api = await Api.SignInAsync(_factory);
        object Node(string id, string bot, string flowType) => new
        {
            id, nodeType = "bot", x = 80.0, y = 80.0, botId = bot, botName = bot, runnerId = "", runnerName = "", requiredBotsCount = 2,
            connectors = new[] { new { title = "In", orientation = "Left", flowType = "Input" }, new { title = "Out", orientation = "Right", flowType } },
        };
        var content = new
        {
            nodes = new[] { Node("a", "bot-a", "Output"), Node("b", "bot-b", "Output") },
            edges = new[] { new { sourceNodeId = "a", sourceConnectorIndex = 1, targetNodeId = "b", targetConnectorIndex = 0,
                connectionType = "Success", variableName = "", expectedValue = "", @operator = "==", isAdvancedMode = false, advancedExpression = "" } },
            variables = Array.Empty<object>(),
        };
        var wf = await IdAsync(api.PostAsJsonAsync("/api/workflows", new { name = "linked", content }));
        var saved = (await (await api.GetAsync($"/api/workflows/{wf}")).JsonAsync()).GetProperty("content");
        Assert.Equal(["bot-a", "bot-b"], saved.GetProperty("nodes").EnumerateArray().Select(n => n.GetProperty("botName").GetString()));
        var edge = saved.GetProperty("edges")[0];
        Assert.Equal(("a", 1, "b", "Success"), (edge.GetProperty("sourceNodeId").GetString(), edge.GetProperty("sourceConnectorIndex").GetInt32(),
            edge.GetProperty("targetNodeId").GetString(), edge.GetProperty("connectionType").GetString()));

        var empty = await IdAsync(api.PostAsJsonAsync("/api/workflows", new { name = "empty", content = new { nodes = Array.Empty<object>() } }));
        var run = await (await api.PostAsJsonAsync($"/api/workflows/{empty}/run", new { assetEnvironment = "Staging" })).JsonAsync();
        Assert.Equal("Failed", run.GetProperty("status").GetString());
        Assert.Equal("No executable nodes found in workflow.", run.GetProperty("error").GetString());
    }

    [Fact]
    public async Task A_cron_trigger_reads_back_as_Cron_with_its_schedule_for_the_edit_form()
    {
        var api = await Api.SignInAsync(_factory);
        await (await api.PostAsJsonAsync("/api/triggers", new
        {
            triggerType = "Cron", isEnabled = true, isOneShot = false, cronExpression = "30 8 * * 1-5", cronTimeZone = "Europe/Berlin",
            assetEnvironment = "Dev", items = Array.Empty<object>(),
        })).JsonAsync();
        var trigger = (await (await api.GetAsync("/api/triggers")).JsonAsync()).EnumerateArray()
            .Single(t => t.GetProperty("cronExpression").GetString() == "30 8 * * 1-5");
        Assert.Equal("Cron", trigger.GetProperty("triggerType").GetString());
        Assert.False(trigger.GetProperty("isOneShot").GetBoolean());
    }

    [Fact]
    public async Task Sign_in_and_workspace_switch_answer_the_warnings_the_pages_read()
    {
        using var cloud = new StubServer("cloud_account_service.py", "--shared-secret", "s", "--collaborator-limit=-1");
        using var factory = new StubbedBackend(new() { ["CloudAuth:ApiUrl"] = cloud.Url, ["CloudAuth:SharedSecret"] = "s" });
        var client = factory.CreateClient();
        var login = await (await client.PostAsJsonAsync("/api/auth/web-login", new { email = "dev@devseed.example", password = "dev123" })).JsonAsync();
        var switched = await (await client.PostAsJsonAsync("/api/auth/web-select-workspace", new { WorkspaceId = "ws-dev" })).JsonAsync();

        foreach (var body in new[] { login, switched })
        {
            Assert.Equal("dev@devseed.example", body.GetProperty("collaboratorWarning").GetString());
            Assert.StartsWith("Your workspace has 0 collaborator(s)", body.GetProperty("trialWarning").GetString());
        }
    }
}
