using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using TalvaTor.Tests.Common;

namespace TalvaTor.Backend.Tests;

public class PreferencesMailTests : IClassFixture<BackendFactory>
{
    private readonly BackendFactory _factory;
    public PreferencesMailTests(BackendFactory factory) => _factory = factory;

    /// <summary>The Preferences page's save body; an S3 endpoint picks S3 storage with s3rver's bucket and keys.</summary>
    private static object Prefs(int smtpPort, string webhook = "", string s3Endpoint = "") => new
    {
        BotOutputFolder = "", DefaultAiProvider = "OpenAI", Language = "en", FindRetries = 3,
        DefaultWebhookUrl = webhook, EmailSmtpHost = "127.0.0.1", EmailSmtpPort = smtpPort,
        EmailSmtpUser = "robot@talvator.test", EmailSmtpPassword = "smtp-secret", EmailUseTls = false,
        DefaultArtifactBackend = s3Endpoint == "" ? "Filesystem" : "S3", FilesystemRoot = "", S3Endpoint = s3Endpoint,
        S3Bucket = S3Server.Bucket, S3AccessKey = "S3RVER", S3SecretKey = "S3RVER",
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
    public async Task With_S3_storage_a_published_bot_is_in_the_bucket_and_the_runner_downloads_it()
    {
        using var s3 = new S3Server();
        var client = await Api.SignInAsync(_factory);
        (await client.PutAsJsonAsync("/api/preferences", Prefs(587, s3Endpoint: s3.Url))).EnsureSuccessStatusCode();
        var runner = await FakeRunner.RegisterAsync(_factory, client, "s3-runner");
        var botId = await RunSetup.BotAsync(client, runner, "S3 bot");

        const string script = "print('from the bucket')\n";
        var published = await (await client.PostAsJsonAsync($"/api/bots/{botId}/publish",
            new { scriptContent = script, sessionJson = "{\"steps\":[]}" })).JsonAsync();
        Assert.Equal("S3", published.GetProperty("artifactBackend").GetString());
        // s3rver keeps each object's content in <folder>/<bucket>/<key>._S3rver_object.
        var stored = Path.Combine(s3.Dir, S3Server.Bucket, "ws-dev", "bots", botId);
        Assert.Equal(script, File.ReadAllText(Path.Combine(stored, "bot.py._S3rver_object")));
        Assert.Equal("{\"steps\":[]}", File.ReadAllText(Path.Combine(stored, "session.json._S3rver_object")));
        Assert.Equal(script, await runner.ArtifactAsync(botId));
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

    [Fact]
    public async Task A_job_that_ran_over_an_hour_mails_its_duration_with_the_hours()
    {
        using var mail = new MailSink();
        var client = await Api.SignInAsync(_factory);
        (await client.PutAsJsonAsync("/api/preferences", Prefs(mail.Port))).EnsureSuccessStatusCode();
        var runner = await FakeRunner.RegisterAsync(_factory, client, "long-runner");
        var botId = await RunSetup.BotAsync(client, runner, "Long bot");
        (await client.PutAsJsonAsync($"/api/bots/{botId}/notifications",
            new { notifyOnSuccess = true, successEmailTo = "long@talvator.test" })).EnsureSuccessStatusCode();
        await (await client.PostAsJsonAsync($"/api/bots/{botId}/run", new { runnerId = runner.Id })).JsonAsync();
        var job = (await runner.PollAsync())!.Value;

        await using (var db = new SqliteConnection($"Data Source={Path.Combine(_factory.DataDir, "talvator.db")}"))
        {
            await db.OpenAsync();
            await using var cmd = db.CreateCommand();
            cmd.CommandText = "UPDATE runner_jobs SET status = 'Running', started_at = @at WHERE id = @id";
            cmd.Parameters.AddWithValue("@at", DateTime.UtcNow.AddMinutes(-65).ToString("O"));
            cmd.Parameters.AddWithValue("@id", job.Id);
            await cmd.ExecuteNonQueryAsync();
        }
        await runner.ResultAsync(job.Id, new { exitCode = 0, logTail = "" });

        await mail.WaitForAsync("long@talvator.test", "Duration: 1:05:0");
    }
}
