using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using TalvaTor.Tests.Common;

namespace TalvaTor.Backend.Tests;

public class PreferencesMailTests : IClassFixture<BackendFactory>
{
    private readonly BackendFactory _factory;
    public PreferencesMailTests(BackendFactory factory) => _factory = factory;

    private static object Prefs(int smtpPort, string webhook = "") => new
    {
        BotOutputFolder = "", DefaultAiProvider = "OpenAI", Language = "en", FindRetries = 3,
        DefaultWebhookUrl = webhook, EmailSmtpHost = "127.0.0.1", EmailSmtpPort = smtpPort,
        EmailSmtpUser = "robot@talvator.test", EmailSmtpPassword = "smtp-secret", EmailUseTls = false,
        DefaultArtifactBackend = "Filesystem", FilesystemRoot = "", S3Endpoint = "", S3Bucket = "",
        S3AccessKey = "", S3SecretKey = (string?)null,
    };

    [Fact]
    public async Task Preferences_reload_and_the_smtp_test_mail_arrives()
    {
        using var mail = new MailSink();
        var client = await Api.SignInAsync(_factory);

        (await client.PutAsJsonAsync("/api/preferences", Prefs(mail.Port))).EnsureSuccessStatusCode();
        var saved = await (await client.GetAsync("/api/preferences")).JsonAsync();
        Assert.Equal(mail.Port, saved.GetProperty("emailSmtpPort").GetInt32());
        Assert.Equal(3, saved.GetProperty("findRetries").GetInt32());
        Assert.True(saved.GetProperty("hasEmailSmtpPassword").GetBoolean());
        Assert.False(saved.TryGetProperty("emailSmtpPassword", out _));

        var test = await (await client.PostAsJsonAsync("/api/preferences/test-email", new
        {
            SmtpHost = "127.0.0.1", SmtpPort = mail.Port, SmtpUser = "robot@talvator.test",
            SmtpPassword = "smtp-secret", UseTls = false,
        })).JsonAsync();
        Assert.True(test.GetProperty("success").GetBoolean(), test.ToString());
        await mail.WaitForAsync("[TalvaTor] Test email", "robot@talvator.test");

        var empty = await (await client.PostAsJsonAsync("/api/preferences/test-email", new
        {
            SmtpHost = "", SmtpPort = mail.Port, SmtpUser = "robot@talvator.test", SmtpPassword = "x", UseTls = false,
        })).JsonAsync();
        Assert.False(empty.GetProperty("success").GetBoolean());
        Assert.Contains("SMTP host and user are required", empty.GetProperty("message").GetString());
    }

    [Fact]
    public async Task Job_start_success_and_error_mail_the_addresses_and_post_the_webhook()
    {
        using var mail = new MailSink();
        using var hook = new HttpListener();
        var hookPort = BackendProcess.FreePort();
        hook.Prefixes.Add($"http://127.0.0.1:{hookPort}/hook/");
        hook.Start();
        var posts = new System.Collections.Concurrent.ConcurrentQueue<JsonElement>();
        _ = Task.Run(async () =>
        {
            while (hook.IsListening)
            {
                var ctx = await hook.GetContextAsync();
                posts.Enqueue(await JsonSerializer.DeserializeAsync<JsonElement>(ctx.Request.InputStream));
                ctx.Response.Close();
            }
        });

        var client = await Api.SignInAsync(_factory);
        (await client.PutAsJsonAsync("/api/preferences", Prefs(mail.Port))).EnsureSuccessStatusCode();
        var runner = await FakeRunner.RegisterAsync(_factory, client, "notify-runner");
        var botId = await RunSetup.BotAsync(client, runner, "Notify bot");
        (await client.PutAsJsonAsync($"/api/bots/{botId}/notifications", new
        {
            notifyOnStart = true, notifyOnSuccess = true, notifyOnError = true,
            webhookUrl = $"http://127.0.0.1:{hookPort}/hook/",
            startEmailTo = "start@talvator.test", errorEmailTo = "ops@talvator.test, lead@talvator.test",
            successEmailTo = "done@talvator.test", successEmailSubject = "Bot went fine",
        })).EnsureSuccessStatusCode();

        await RunSetup.RunAsync(client, runner, botId, new { exitCode = 0, logTail = "all good" });
        await RunSetup.RunAsync(client, runner, botId, new { exitCode = 1, logTail = "it broke" });

        await mail.WaitForAsync("start@talvator.test", "Notify bot — Started");
        await mail.WaitForAsync("done@talvator.test", "Bot went fine");
        var error = await mail.WaitForAsync("ops@talvator.test", "lead@talvator.test", "it broke");
        Assert.Contains("Notify bot — Error", error);

        for (var i = 0; i < 100 && posts.Count < 4; i++) await Task.Delay(100);
        var statuses = posts.Select(p => p.GetProperty("status").GetString()).Order().ToList();
        Assert.Equal(["completed", "failed", "started", "started"], statuses);
        hook.Stop();
    }
}
