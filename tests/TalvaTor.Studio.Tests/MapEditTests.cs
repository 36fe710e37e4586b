using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using TalvaTor.Studio.Modules.Config.Models;
using TalvaTor.Studio.Modules.Config.Services;
using TalvaTor.Studio.Modules.Recorder.Models;
using TalvaTor.Studio.Modules.Recorder.Services;
using TalvaTor.Studio.Services;
using TalvaTor.Studio.Services.Api;
using TalvaTor.Studio.ViewModels;
using TalvaTor.Tests.Common;

// The Studio's session (backend + token) is process-wide, so test classes must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalvaTor.Studio.Tests;

public class MapEditTests : IClassFixture<BackendProcess>
{
    private readonly BackendProcess _backend;
    public MapEditTests(BackendProcess backend) => _backend = backend;

    /// <summary>Signs the Studio in and publishes a bot with a two-step session; returns its id.</summary>
    private async Task<string> PublishFixtureBotAsync()
    {
        var http = await _backend.SignInAsync();
        AppSession.Configure(new StudioConfig
        {
            BackendUrl = _backend.Url, AccessToken = http.DefaultRequestHeaders.Authorization!.Parameter!, WorkspaceId = "ws-dev",
        });
        AppServices.Initialize();
        var session = new RecordedSession
        {
            Url = "https://example.test",
            Interactions =
            [
                new() { Type = "navigate", Url = "https://example.test", Timestamp = 1 },
                new() { Type = "type", Selectors = ["#user"], Value = "alice", Timestamp = 2 },
            ],
        };
        var bots = AppServices.Get<BotsApi>();
        var bot = await bots.CreateAsync("map_edit_" + Guid.NewGuid().ToString("N")[..6], "");
        await bots.PublishAsync(bot.Id, "print('v1')\n", JsonSerializer.Serialize(session));
        return bot.Id;
    }

    private static async Task<MapEditViewModel> OpenAsync(string botId)
    {
        var vm = new MapEditViewModel();
        await vm.LoadBotsAsync();
        await vm.OpenBotAsync(vm.Bots.Single(b => b.Id == botId));
        return vm;
    }

    private static void MakeClientsCsv(DataSourceViewModel ds, string path)
    {
        ds.SetKindCsvCommand.Execute(null);
        ds.Name = "clients";
        ds.PathOrConnection = path;
        ds.Separator = ",";
    }

    private static async Task<RecordedSession> StoredSessionAsync(string botId) =>
        JsonSerializer.Deserialize<RecordedSession>((await AppServices.Get<BotsApi>().GetSessionAsync(botId)).Json)!;

    [Fact]
    public async Task Desktop_bots_are_left_out_of_the_bot_list()
    {
        var webBotId = await PublishFixtureBotAsync();
        var desktop = await AppServices.Get<BotsApi>().CreateAsync("map_edit_desktop", "", "DesktopLinux");
        var vm = new MapEditViewModel();
        await vm.LoadBotsAsync();
        Assert.Contains(vm.Bots, b => b.Id == webBotId);
        Assert.DoesNotContain(vm.Bots, b => b.Id == desktop.Id);
    }

    [Fact]
    public async Task Edited_steps_are_saved_as_the_bots_session()
    {
        var botId = await PublishFixtureBotAsync();
        var vm = await OpenAsync(botId);
        Assert.Equal(["navigate", "type"], vm.Actions.Select(a => a.Type));
        Assert.StartsWith("ROI", vm.RoiText);

        vm.Actions[1].Value = "bob";
        vm.Actions[1].FlowControlMenuItems.Single(o => o.Label == "Custom Code...").Command.Execute(null);
        await vm.SaveCommand.ExecuteAsync(null);

        var stored = await StoredSessionAsync(botId);
        Assert.Equal(["navigate", "custom_code", "type"], stored.Interactions.Select(i => i.Type));
        Assert.Equal("bob", stored.Interactions[2].Value);
    }

    [Fact]
    public async Task Data_source_definition_round_trips_and_an_empty_name_blocks_the_save()
    {
        var botId = await PublishFixtureBotAsync();
        var vm = await OpenAsync(botId);
        await vm.AddDataSourceCommand.ExecuteAsync(null);
        var ds = vm.DataSources.Single();

        await vm.SaveCommand.ExecuteAsync(null);
        Assert.Equal("Name is required.", ds.NameError);
        Assert.Empty((await StoredSessionAsync(botId)).DataSources);

        MakeClientsCsv(ds, "/data/clients.csv");
        ds.Columns.Add("NAME");
        ds.Columns.Add("EMAIL");
        await vm.SaveCommand.ExecuteAsync(null);

        var reopened = await OpenAsync(botId);
        Assert.Equal(JsonSerializer.Serialize(ds.ToDefinition()),
                     JsonSerializer.Serialize(reopened.DataSources.Single().ToDefinition()));
        Assert.Equal(DataSourceKind.Csv, reopened.DataSources.Single().Kind);
        Assert.Contains(reopened.DataColumns, c => c.Token == "{DATA.CLIENTS.EMAIL}");
    }

    [Fact]
    public async Task A_loop_over_a_data_source_republishes_a_bot_that_runs_each_row()
    {
        var botId = await PublishFixtureBotAsync();
        var vm = await OpenAsync(botId);
        await vm.AddDataSourceCommand.ExecuteAsync(null);
        var dir = Directory.CreateTempSubdirectory("talvator-loop-").FullName;
        await File.WriteAllTextAsync(Path.Combine(dir, "clients.csv"), "NAME\nada\n");
        MakeClientsCsv(vm.DataSources.Single(), Path.Combine(dir, "clients.csv"));
        vm.Actions[1].Value = "{DATA.CLIENTS.NAME}";
        vm.Actions[1].LoopMenuItems.Single(o => o.Label == "Loop over: CLIENTS").Command.Execute(null);
        vm.AppendStepCommand.Execute("end_loop");
        await vm.RepublishCommand.ExecuteAsync(null);
        Assert.StartsWith("Published v", vm.StatusMessage);

        using var http = await _backend.SignInAsync();
        var script = (await http.GetFromJsonAsync<JsonElement>($"/api/bots/{botId}/script")).GetProperty("content").GetString()!;
        var (output, exitCode) = await RunBotAsync(dir, script);
        Assert.Contains("fill ada", output);
        Assert.Equal(0, exitCode);
    }

    /// <summary>Runs the bot's main with a dummy Playwright whose page prints what is typed and reads "v".</summary>
    private static async Task<(string Output, int ExitCode)> RunBotAsync(string dir, string script, bool dryRun = false)
    {
        await File.WriteAllTextAsync(Path.Combine(dir, "bot.py"), script);
        const string harness = """
            import runpy, sys, types
            class Page:
                def __getattr__(self, name): return self
                def __call__(self, *a, **k): return self
                def __enter__(self): return self
                def __exit__(self, *a): return False
                def fill(self, value): print('fill', value)
                def inner_text(self): return 'v'
            sys.modules['playwright'] = types.ModuleType('playwright')
            sys.modules['playwright.sync_api'] = types.SimpleNamespace(sync_playwright=Page)
            runpy.run_path('bot.py', run_name='__main__')
            """;
        var start = new ProcessStartInfo("python3", ["-c", harness]) { WorkingDirectory = dir, RedirectStandardOutput = true };
        if (dryRun) start.Environment["NORDEREN_DRY_RUN"] = "1";
        using var python = Process.Start(start)!;
        var output = await python.StandardOutput.ReadToEndAsync();
        await python.WaitForExitAsync();
        return (output, python.ExitCode);
    }

    private static Task<string> GenerateAsync(string dir, BotConfig config, params RecordedInteraction[] steps) =>
        GenerateAsync(dir, config, new RecordedSession { Interactions = [.. steps] });

    private static async Task<string> GenerateAsync(string dir, BotConfig config, RecordedSession session) =>
        await File.ReadAllTextAsync(await new GeneratorService(new PreferencesService()).GenerateAsync(
            session, new SessionAnalysis { TaskName = "t" }, config, dir));

    [Fact]
    public async Task A_bot_typing_a_date_token_with_an_extract_in_setup_runs()
    {
        var dir = Directory.CreateTempSubdirectory("talvator-gen-").FullName;
        var script = await GenerateAsync(dir, new BotConfig(),
            new() { Type = "extract", Selectors = ["#total"], VariableName = "total", Phase = StructurePhase.Arrange, Timestamp = 1 },
            new() { Type = "type", Selectors = ["#day"], Value = "{hoje}", Timestamp = 2 });
        var (output, exitCode) = await RunBotAsync(dir, script);
        Assert.Contains("fill " + DateTime.Now.ToString("dd/MM/yyyy"), output);
        Assert.Equal(0, exitCode);
    }

    [Theory]
    [InlineData(";", true, "ada;\nbob;")]
    [InlineData("", true, "ada;\nbob;")]
    [InlineData(";", false, "ada;\n;\nbob;")]
    public async Task Column_write_back_keeps_every_csv_row_after_a_dry_run_or_a_blank_row(string separator, bool dryRun, string rows)
    {
        var dir = Directory.CreateTempSubdirectory("talvator-gen-").FullName;
        var csv = Path.Combine(dir, "clients.csv");
        await File.WriteAllTextAsync(csv, $"NAME;STATUS\n{rows}\n");
        var script = await GenerateAsync(dir, new BotConfig { SourceType = DataSourceType.Csv, FilePath = csv, Separator = separator },
            new RecordedInteraction { Type = "extract", Selectors = ["#status"], VariableName = "status", OutputColumn = "STATUS", Timestamp = 1 });
        var (_, exitCode) = await RunBotAsync(dir, script, dryRun);
        Assert.Equal(0, exitCode);
        var written = (await File.ReadAllTextAsync(csv)).ReplaceLineEndings("\n").TrimEnd().Split('\n');
        Assert.Equal(["NAME;STATUS", "ada;v", .. rows.Split('\n')[1..]], written);
    }

    [Fact]
    public async Task A_loop_writing_back_to_a_csv_keeps_the_rows_after_a_blank_row()
    {
        var dir = Directory.CreateTempSubdirectory("talvator-gen-").FullName;
        var csv = Path.Combine(dir, "clients.csv");
        await File.WriteAllTextAsync(csv, "NAME,STATUS\nada,\n,\nbob,\n");
        var script = await GenerateAsync(dir, new BotConfig(), new RecordedSession
        {
            DataSources = [new() { Name = "CLIENTS", Kind = DataSourceKind.Csv, PathOrConnection = csv, Separator = "," }],
            Interactions =
            [
                new() { Type = "loop_dataset", Value = "CLIENTS", Timestamp = 1 },
                new() { Type = "extract", Selectors = ["#status"], VariableName = "status",
                        OutputDest = ExtractOutputDestination.WriteBack, OutputColumn = "CLIENTS.STATUS", Timestamp = 2 },
                new() { Type = "end_loop", Timestamp = 3 },
            ],
        });
        var (_, exitCode) = await RunBotAsync(dir, script);
        Assert.Equal(0, exitCode);
        Assert.Equal(["NAME,STATUS", "ada,v", ",", "bob,"], (await File.ReadAllTextAsync(csv)).ReplaceLineEndings("\n").TrimEnd().Split('\n'));
    }

    [Fact]
    public async Task Column_write_back_leaves_a_text_source_as_it_was()
    {
        var dir = Directory.CreateTempSubdirectory("talvator-gen-").FullName;
        var txt = Path.Combine(dir, "lines.txt");
        await File.WriteAllTextAsync(txt, "ada\nbob\n");
        var script = await GenerateAsync(dir, new BotConfig { SourceType = DataSourceType.Text, FilePath = txt },
            new RecordedInteraction { Type = "extract", Selectors = ["#status"], VariableName = "status", OutputColumn = "STATUS", Timestamp = 1 });
        var (_, exitCode) = await RunBotAsync(dir, script);
        Assert.Equal(0, exitCode);
        Assert.Equal("ada\nbob\n", await File.ReadAllTextAsync(txt));
    }

    [Fact]
    public void Adding_an_else_to_an_outer_if_keeps_the_nested_ifs_else()
    {
        var items = new System.Collections.ObjectModel.ObservableCollection<StructureReviewItemViewModel>();
        foreach (var type in new[] { "if_element_exists", "if_value_equals", "else_branch", "end_if", "end_if" })
            items.Add(new StructureReviewItemViewModel(new RecordedInteraction { Type = type }, items));
        items[0].ToggleElseCommand.Execute(null);
        Assert.Equal(["if_element_exists", "if_value_equals", "else_branch", "end_if", "else_branch", "end_if"], items.Select(i => i.ActionType));
    }
}
