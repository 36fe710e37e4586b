using System.Net;
using System.Net.Http.Json;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using MimeKit;
using TalvaTor.Backend.Workers;

namespace TalvaTor.Backend.Tests;

public class TriggerTests : IClassFixture<BackendFactory>
{
    private readonly BackendFactory _factory;
    public TriggerTests(BackendFactory factory) => _factory = factory;

    /// <summary>Creates a trigger that runs <paramref name="items"/>; extra fields by their JSON names.</summary>
    private static async Task<(string Id, string? Token)> CreateAsync(HttpClient api, string type, object[] items,
        params (string Name, object? Value)[] fields)
    {
        var body = new Dictionary<string, object?> { ["triggerType"] = type, ["isEnabled"] = true, ["items"] = items };
        foreach (var (name, value) in fields) body[name] = value;
        var t = await (await api.PostAsJsonAsync("/api/triggers", body)).JsonAsync();
        return (t.GetProperty("id").GetString()!, t.GetProperty("webhookToken").GetString());
    }

    private async Task<(HttpClient Api, FakeRunner Runner, string Bot, object[] Items)> BotAsync(string name)
    {
        var api = await Api.SignInAsync(_factory);
        var runner = await FakeRunner.RegisterAsync(_factory, api, name);
        var bot = await RunSetup.BotAsync(api, runner, name);
        return (api, runner, bot, [Item("Bot", bot, "", runner.Id)]);
    }

    /// <summary>A trigger item as the web sends it (every text field present).</summary>
    private static object Item(string type, string botId, string queueId, string runnerId) => new
    {
        itemType = type, botId, botName = botId, botFilePath = "", queueId, queueName = queueId,
        runnerId, runnerName = runnerId, order = 0
    };

    /// <summary>Runs a fresh instance of the hosted worker (its first pass starts at once) until done says so.</summary>
    private async Task RunWorkerAsync(BackgroundService worker, Func<Task<bool>> done)
    {
        await worker.StartAsync(default);
        for (var i = 0; i < 100 && !await done(); i++) await Task.Delay(100);
        await worker.StopAsync(default);
    }

    [Fact]
    public async Task Cron_every_minute_starts_its_bot_and_a_one_shot_disables_itself()
    {
        var (api, runner, bot, items) = await BotAsync("cron");
        var (id, _) = await CreateAsync(api, "Cron", items, ("cronExpression", "* * * * *"), ("isOneShot", true));

        await RunWorkerAsync(new CronSchedulerWorker(_factory.Services, NullLogger<CronSchedulerWorker>.Instance),
            async () => await runner.PollAsync() is not null);

        Assert.Equal(bot, (await RunSetup.NextJobAsync(runner)).TargetId);
        Assert.False((await (await api.GetAsync($"/api/triggers/{id}")).JsonAsync()).GetProperty("isEnabled").GetBoolean());
    }

    [Fact]
    public async Task Webhook_with_its_token_starts_its_bot_in_the_trigger_environment_and_a_wrong_token_starts_nothing()
    {
        var (api, runner, bot, items) = await BotAsync("hook");
        await RunSetup.AssetAsync(api);
        var (id, token) = await CreateAsync(api, "Webhook", items, ("assetEnvironment", "Staging"));
        var caller = _factory.CreateClient();

        Assert.Equal(HttpStatusCode.NotFound, (await caller.PostAsync($"/api/webhooks/{id}/WRONG{token}", null)).StatusCode);
        Assert.Null(await runner.PollAsync());
        Assert.Equal(HttpStatusCode.Accepted, (await caller.PostAsync($"/api/webhooks/{id}/{token}", null)).StatusCode);
        var job = await runner.PollAsync();
        Assert.Equal(bot, job?.TargetId);
        Assert.Equal("staging-url", job?.Payload.EnvVars["NORDEREN_ASSET_APP_URL"]);
    }

    [Theory, InlineData("Invoice"), InlineData("Invoice*2026")]
    public async Task Email_matching_the_subject_filter_starts_its_bot_once_and_is_marked_read(string filter)
    {
        using var server = new ImapServer();
        var (api, runner, bot, items) = await BotAsync("mail");
        await CreateAsync(api, "Email", items, ("emailHost", "127.0.0.1"), ("emailPort", server.Port), ("emailUseSsl", false),
            ("emailUser", ImapServer.User), ("emailPassword", ImapServer.Password),
            ("emailFilterSubject", filter), ("emailMarkAsRead", true));

        using var imap = new ImapClient();
        await imap.ConnectAsync("127.0.0.1", server.Port, MailKit.Security.SecureSocketOptions.None);
        await imap.AuthenticateAsync(ImapServer.User, ImapServer.Password);
        foreach (var subject in new[] { "Invoice March 2026", "Holiday photos" })
            await imap.Inbox.AppendAsync(new MimeMessage(new[] { MailboxAddress.Parse("a@example.com") },
                new[] { MailboxAddress.Parse("b@example.com") }, subject, new TextPart("plain") { Text = "hi" }));
        await imap.Inbox.OpenAsync(FolderAccess.ReadOnly);

        async Task<List<string>> UnreadAsync()
        {
            await imap.NoOpAsync();
            var uids = await imap.Inbox.SearchAsync(SearchQuery.NotSeen);
            return (await imap.Inbox.FetchAsync(uids, MessageSummaryItems.Envelope)).Select(m => m.Envelope!.Subject!).ToList();
        }
        await RunWorkerAsync(new EmailTriggerWorker(_factory.Services, NullLogger<EmailTriggerWorker>.Instance),
            async () => (await UnreadAsync()).Count == 1);

        Assert.Equal(["Holiday photos"], await UnreadAsync());
        var job = await RunSetup.NextJobAsync(runner);
        Assert.Equal(bot, job.TargetId);
        await runner.RunAsync(job.Id, 0);
        Assert.Null(await runner.PollAsync());
    }

    [Fact]
    public async Task Manual_fire_starts_its_bot_and_its_queue()
    {
        var (api, runner, bot, items) = await BotAsync("fire");
        var queueBot = await RunSetup.BotAsync(api, runner, "fire-queued");
        var queue = await (await api.PostAsJsonAsync("/api/queues", new
        {
            name = "fire-queue",
            items = new[] { new { itemType = "Bot", botId = queueBot, botName = "q", botFilePath = "bot.py", runnerId = runner.Id } }
        })).JsonAsync();
        var (id, _) = await CreateAsync(api, "Webhook",
            [items[0], Item("Queue", "", queue.GetProperty("id").GetString()!, "")]);

        (await api.PostAsync($"/api/triggers/{id}/fire", null)).EnsureSuccessStatusCode();

        var ran = new List<string>();
        for (var i = 0; i < 2; i++)
        {
            var job = await RunSetup.NextJobAsync(runner);
            ran.Add(job.TargetId);
            await runner.RunAsync(job.Id, 0);
        }
        Assert.Equal(new[] { bot, queueBot }, ran);
    }

    [Fact]
    public async Task Versions_list_show_and_restore()
    {
        var (api, _, _, items) = await BotAsync("versions");
        var (id, _) = await CreateAsync(api, "Cron", items, ("isEnabled", false), ("cronExpression", "0 1 * * *"));
        // Version writes are not awaited by the controller: wait for each before the next save.
        async Task<int> VersionsAsync(int want)
        {
            var n = 0;
            for (var i = 0; i < 50 && (n = (await (await api.GetAsync($"/api/triggers/{id}/versions")).JsonAsync()).GetArrayLength()) < want; i++)
                await Task.Delay(100);
            return n;
        }
        await VersionsAsync(1);
        await (await api.PutAsJsonAsync($"/api/triggers/{id}", new Dictionary<string, object?>
            { ["triggerType"] = "Cron", ["cronExpression"] = "0 2 * * *", ["items"] = items })).JsonAsync();

        Assert.Equal(2, await VersionsAsync(2));
        Assert.Contains("0 1 * * *", (await (await api.GetAsync($"/api/triggers/{id}/versions/1")).JsonAsync())
            .GetProperty("contentJson").GetString());
        var restored = await (await api.PostAsync($"/api/triggers/{id}/versions/1/restore", null)).JsonAsync();
        Assert.Equal("0 1 * * *", restored.GetProperty("cronExpression").GetString());
    }
}
