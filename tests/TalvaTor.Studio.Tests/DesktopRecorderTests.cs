using System.Collections.ObjectModel;
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using TalvaTor.Studio.Core;
using TalvaTor.Studio.Modules.DesktopRecorder.Models;
using TalvaTor.Studio.Modules.DesktopRecorder.Services;
using TalvaTor.Studio.Services;
using TalvaTor.Studio.ViewModels;
using TalvaTor.Tests.Common;

namespace TalvaTor.Studio.Tests;

[Collection("AppSession")]
public class DesktopRecorderTests : IClassFixture<BackendProcess>
{
    private readonly BackendProcess _backend;
    public DesktopRecorderTests(BackendProcess backend) => _backend = backend;

    [Fact]
    public async Task Alt_click_in_an_X_window_is_recorded_with_its_title_and_the_title_matches_one_window()
    {
        using var display = new XDisplay();
        const string title = "Notes - recorder test";
        display.Start("xterm", "-T", title);
        for (var i = 0; i < 50 && XDisplay.XDoTool("search", "--name", title).Trim() == ""; i++) await Task.Delay(100);
        Assert.True(await PythonEnv.EnsureAsync(_ => { }));

        using var recorder = new DesktopRecorderService();
        var captured = new TaskCompletionSource<DesktopInteraction>();
        recorder.InteractionCaptured += i => captured.TrySetResult(i);
        await recorder.StartAsync();
        XDisplay.XDoTool("mousemove", "400", "300");
        XDisplay.XDoTool("type", "hello");
        recorder.ArmNextCapture();
        await Task.Delay(500);
        XDisplay.XDoTool("keydown", "alt", "click", "1", "keyup", "alt");
        var interaction = await captured.Task.WaitAsync(TimeSpan.FromSeconds(10));
        var session = await recorder.StopAsync();

        Assert.Same(interaction, Assert.Single(session.Interactions));
        Assert.Equal(title, interaction.WindowTitle);
        Assert.Equal(DesktopAnchorTier.Window, interaction.SelectedTier);
        Assert.Equal((400, 300), (interaction.ScreenX, interaction.ScreenY));

        var item = new DesktopInteractionItemViewModel(interaction, 1, DesktopPlatform.Linux, new ObservableCollection<DesktopInteractionItemViewModel>());
        item.TitleExactMatch = true;
        await item.TestMatchCommand.ExecuteAsync(null);
        Assert.Equal("1 window matches (unique)", item.MatchCountLabel);
    }

    [Fact]
    public async Task Generated_script_keeps_numbers_and_text_line_breaks_intact_under_a_decimal_comma_culture()
    {
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("sv-SE");
        try
        {
            var session = new DesktopSession { Platform = DesktopPlatform.Linux };
            session.Interactions.Add(new DesktopInteraction { Type = "click", WindowTitle = "Notes\nrun()", SelectedTier = DesktopAnchorTier.Coordinates, ScreenX = -100, ScreenY = 20, DelayMs = 1500 });
            session.Interactions.Add(new DesktopInteraction { Type = "type", Value = "line 1\nline 2" });
            var script = await new DesktopGeneratorService().GenerateAsync(session, "bot");

            Assert.Contains("    # [1] click -- Notes run()\n    pyautogui.click(-100, 20)\n    time.sleep(1.5)\n", script);
            Assert.Contains("    pyautogui.typewrite('line 1\\nline 2', interval=0.05)\n", script);
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public async Task Publish_creates_a_DesktopLinux_bot_with_its_script_that_runs_on_a_Linux_runner()
    {
        using var http = await _backend.SignInAsync();
        AppServices.Initialize();
        AppSession.Configure(new StudioConfig { BackendUrl = _backend.Url, AccessToken = "expired", WorkspaceId = "ws-dev" });
        var vm = new DesktopRecorderViewModel();
        var click = new DesktopInteraction { Type = "click", WindowTitle = "Notes - xterm", WindowRelX = 30, WindowRelY = 40, ScreenX = 130, ScreenY = 140 };
        vm.Steps.Add(new DesktopInteractionItemViewModel(click, 1, DesktopPlatform.Linux, vm.Steps));
        await vm.StopRecordingCommand.ExecuteAsync(null);
        vm.BotName = "desktop_publish_test";

        await vm.PublishCommand.ExecuteAsync(null);
        Assert.StartsWith("Failed to create bot: Session expired", vm.StatusMessage);
        Assert.True(vm.IsDone);

        AppSession.Configure(new StudioConfig { BackendUrl = _backend.Url, AccessToken = http.DefaultRequestHeaders.Authorization!.Parameter!, WorkspaceId = "ws-dev" });
        await vm.PublishCommand.ExecuteAsync(null);
        Assert.Equal("Bot 'desktop_publish_test' published (Linux).", vm.StatusMessage);

        var bot = (await http.GetFromJsonAsync<JsonElement>("/api/bots")).EnumerateArray()
            .Single(b => b.GetProperty("name").GetString() == "desktop_publish_test");
        Assert.Equal("DesktopLinux", bot.GetProperty("automationKind").GetString());
        var botId = bot.GetProperty("id").GetString();
        var script = await http.GetFromJsonAsync<JsonElement>($"/api/bots/{botId}/script");
        Assert.Contains("_activate_window('Notes - xterm', False, None)", script.GetProperty("content").GetString());

        var runner = await (await http.PostAsJsonAsync("/api/runners", new { name = "linux-runner", description = "" })).Content.ReadFromJsonAsync<JsonElement>();
        using var runnerHttp = new HttpClient { BaseAddress = new Uri(_backend.Url) };
        runnerHttp.DefaultRequestHeaders.Add("X-Api-Key", runner.GetProperty("apiKey").GetString());
        using var ping = new HttpRequestMessage(HttpMethod.Get, "/api/ping") { Headers = { { "X-Platform", "Unix 6.1.0 Linux" } } };
        (await runnerHttp.SendAsync(ping)).EnsureSuccessStatusCode();
        (await http.PostAsJsonAsync($"/api/bots/{botId}/run", new { runnerId = runner.GetProperty("id").GetString() })).EnsureSuccessStatusCode();
        var job = await runnerHttp.GetFromJsonAsync<JsonElement>("/api/jobs/pending");
        Assert.Equal(botId, job.GetProperty("targetId").GetString());
    }
}
