using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Playwright;
using TalvaTor.Studio.Modules.Config.Models;
using TalvaTor.Studio.Modules.Config.Services;
using TalvaTor.Studio.Modules.Recorder.Models;
using TalvaTor.Studio.Modules.Recorder.Services;
using TalvaTor.Studio.Services;
using TalvaTor.Studio.Services.Api;
using TalvaTor.Tests.Common;

namespace TalvaTor.Studio.Tests;

/// <summary>
/// A web bot from recording to the backend: the recorder on a local form page (Debian chromium,
/// headless, laid out for Playwright by stubs/playwright-chromium.sh), the generator, and the
/// publish calls of BotsApi against the real backend.
/// </summary>
[Collection("AppSession")]
public class WebBotTests : IClassFixture<BackendProcess>
{
    private const string FormPage = """
        <html><head><title>Contact</title></head><body><form onsubmit="return false">
        <label for="name">Name</label><input id="name">
        <label for="email">Email</label><input id="email">
        <button id="send">Send</button></form></body></html>
        """;

    private readonly BackendProcess _backend;
    public WebBotTests(BackendProcess backend) => _backend = backend;

    [Fact]
    public async Task Recording_two_fields_and_a_click_generates_a_bot_with_those_steps()
    {
        var debugPort = BackendProcess.FreePort();
        UseDebianChromium($"--headless=new --remote-debugging-port={debugPort}");
        using var site = ServeFormPage(out var url);

        var recorder = new RecorderService();
        var ready = new TaskCompletionSource();
        var clicked = new TaskCompletionSource();
        recorder.DiagnosticLogged += msg => { if (msg.Contains("Recorder initialized")) ready.TrySetResult(); };
        recorder.InteractionCaptured += i => { if (i.Type == "click") clicked.TrySetResult(); };
        using var stop = new CancellationTokenSource();
        var recording = recorder.RecordAsync(url, RecordingMode.DataMining, stop.Token);

        // A user at the recorded page, through a second connection to the same browser.
        await ready.Task.WaitAsync(TimeSpan.FromSeconds(60));
        using var playwright = await Playwright.CreateAsync();
        var browser = await playwright.Chromium.ConnectOverCDPAsync($"http://127.0.0.1:{debugPort}");
        var page = browser.Contexts.SelectMany(c => c.Pages).Single(p => p.Url == url);
        await page.ClickAsync("#name");
        await page.Keyboard.TypeAsync("Ada Lovelace");
        await page.ClickAsync("#email");
        await page.Keyboard.TypeAsync("ada@example.org");
        await page.ClickAsync("#send");
        await clicked.Task.WaitAsync(TimeSpan.FromSeconds(10));
        stop.Cancel();
        var session = await recording;

        Assert.Equal(["navigate", "type", "type", "click"], session.Interactions.Select(i => i.Type));
        Assert.Equal(["Ada Lovelace", "ada@example.org"], session.Interactions.Where(i => i.Type == "type").Select(i => i.Value));

        var folder = Directory.CreateTempSubdirectory("talvator-bots-").FullName;
        var path = await new GeneratorService(new PreferencesService()).GenerateAsync(
            session, new SessionAnalysis { TaskName = "contact form" }, new BotConfig { Name = "contact", Url = url }, folder);
        var script = await File.ReadAllTextAsync(path);
        Assert.Equal("bot_contact_form.py", Path.GetFileName(path));
        Assert.Contains(""".fill("Ada Lovelace")""", script);
        Assert.Contains(""".fill("ada@example.org")""", script);
        Assert.Contains("""_find(page, ["[id=\"send\"]", "xpath=//*[@id=\"send\"]"]).click()""", script);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Deleting_a_step_in_the_panel_removes_it_from_the_session(bool replayFirst)
    {
        var debugPort = BackendProcess.FreePort();
        UseDebianChromium($"--headless=new --remote-debugging-port={debugPort}");
        using var site = ServeFormPage(out var url);

        var recorder = new RecorderService();
        var ready = new TaskCompletionSource();
        var clicks = new SemaphoreSlim(0);
        recorder.DiagnosticLogged += msg => { if (msg.Contains("Recorder initialized")) ready.TrySetResult(); };
        recorder.InteractionCaptured += i => { if (i.Type == "click") clicks.Release(); };
        using var stop = new CancellationTokenSource();
        var recording = replayFirst
            ? recorder.ReplayAndRecordAsync(url, [], stop.Token)
            : recorder.RecordAsync(url, RecordingMode.DataMining, stop.Token);

        await ready.Task.WaitAsync(TimeSpan.FromSeconds(60));
        await Task.Delay(1500);
        using var playwright = await Playwright.CreateAsync();
        var browser = await playwright.Chromium.ConnectOverCDPAsync($"http://127.0.0.1:{debugPort}");
        var page = browser.Contexts.SelectMany(c => c.Pages).Single(p => p.Url == url);
        await page.ClickAsync("#send", new() { Modifiers = [KeyboardModifier.Alt] });
        Assert.True(await clicks.WaitAsync(TimeSpan.FromSeconds(10)));
        await page.ClickAsync("#pnl [data-tab=workflow]");
        await page.Locator("#pnl .step", new() { HasText = "Send" }).Locator(".del").ClickAsync();
        await page.ClickAsync("#name", new() { Modifiers = [KeyboardModifier.Alt] });
        Assert.True(await clicks.WaitAsync(TimeSpan.FromSeconds(10)));
        var panelSteps = await page.EvaluateAsync<string[]>("window.__kp_steps_buf.map(s => s.type)");
        stop.Cancel();
        var session = await recording;

        Assert.Equal(["click"], panelSteps.Where(t => t != "navigate"));
        var kept = Assert.Single(session.Interactions, i => i.Type != "navigate");
        Assert.Equal("click", kept.Type);
        Assert.Contains(kept.Selectors, s => s.Contains("name"));
    }

    [Fact]
    public async Task Publishing_creates_the_bot_with_its_artifact_and_session()
    {
        using var signedIn = await _backend.SignInAsync();
        AppSession.Configure(new StudioConfig
        {
            BackendUrl = _backend.Url, WorkspaceId = "ws-dev",
            AccessToken = signedIn.DefaultRequestHeaders.Authorization!.Parameter!,
        });
        var bots = new BotsApi(new ApiClient());
        var script = Path.Combine(Directory.CreateTempSubdirectory("talvator-bots-").FullName, "bot_contact.py");
        await File.WriteAllTextAsync(script, "print('contact')\n");
        var sessionJson = JsonSerializer.Serialize(new RecordedSession { Url = "http://127.0.0.1/form" });

        var created = await bots.CreateAsync("contact");
        await bots.UploadArtifactAsync(created.Id, script);
        await bots.UploadSessionAsync(created.Id, sessionJson);

        Assert.Single(await bots.ListAsync(), b => b.Id == created.Id);
        var artifact = await signedIn.GetFromJsonAsync<JsonElement>($"/api/bots/{created.Id}/script");
        Assert.Equal("print('contact')\n", artifact.GetProperty("content").GetString());
        var session = await bots.GetSessionAsync(created.Id);
        Assert.True(session.Available);
        Assert.Equal(sessionJson, session.Json);
    }

    /// <summary>
    /// Lays Debian's chromium out where Playwright looks (a temp PLAYWRIGHT_BROWSERS_PATH), with
    /// the given extra chromium flags.
    /// </summary>
    private static void UseDebianChromium(string flags)
    {
        var browsers = Directory.CreateTempSubdirectory("talvator-pw-").FullName;
        var script = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/playwright-chromium.sh"));
        var setup = Process.Start(new ProcessStartInfo("sh", [script]) { Environment = { ["PLAYWRIGHT_BROWSERS_PATH"] = browsers } })!;
        setup.WaitForExit();
        Assert.Equal(0, setup.ExitCode);
        Environment.SetEnvironmentVariable("PLAYWRIGHT_BROWSERS_PATH", browsers);
        Environment.SetEnvironmentVariable("TALVATOR_CHROMIUM_FLAGS", flags);
    }

    private static HttpListener ServeFormPage(out string url)
    {
        url = $"http://127.0.0.1:{BackendProcess.FreePort()}/";
        var listener = new HttpListener { Prefixes = { url } };
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var ctx = await listener.GetContextAsync();
                var body = System.Text.Encoding.UTF8.GetBytes(FormPage);
                ctx.Response.ContentType = "text/html";
                await ctx.Response.OutputStream.WriteAsync(body);
                ctx.Response.Close();
            }
        });
        return listener;
    }
}
