using System.Text.Json;
using TalvaTor.Studio.Modules.Recorder.Models;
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

    private static async Task<RecordedSession> StoredSessionAsync(string botId) =>
        JsonSerializer.Deserialize<RecordedSession>((await AppServices.Get<BotsApi>().GetSessionAsync(botId)).Json)!;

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

        ds.SetKindCsvCommand.Execute(null);
        ds.Name = "clients";
        ds.PathOrConnection = "/data/clients.csv";
        ds.Separator = ",";
        ds.Columns.Add("NAME");
        ds.Columns.Add("EMAIL");
        await vm.SaveCommand.ExecuteAsync(null);

        var reopened = await OpenAsync(botId);
        Assert.Equal(JsonSerializer.Serialize(ds.ToDefinition()),
                     JsonSerializer.Serialize(reopened.DataSources.Single().ToDefinition()));
        Assert.Equal(DataSourceKind.Csv, reopened.DataSources.Single().Kind);
        Assert.Contains(reopened.DataColumns, c => c.Token == "{DATA.CLIENTS.EMAIL}");
    }
}
