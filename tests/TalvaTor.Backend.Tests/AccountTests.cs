using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using TalvaTor.Backend.Workers;

namespace TalvaTor.Backend.Tests;

/// <summary>Accounts, workspaces, invites and usage against the cloud account stand-in of stubs/.</summary>
public sealed class AccountTests : IDisposable
{
    private readonly StubServer _cloud = new("cloud_account_service.py", "--shared-secret", "test-secret", "--execution-limit", "1");
    private readonly MailSink _mail = new();
    private readonly StubbedBackend _factory;

    public AccountTests() => _factory = new StubbedBackend(new()
    {
        ["CloudAuth:ApiUrl"] = _cloud.Url, ["CloudAuth:SharedSecret"] = "test-secret",
    });

    public void Dispose()
    {
        _factory.Dispose();
        _mail.Dispose();
        _cloud.Dispose();
    }

    private async Task<HttpClient> WebLoginAsync(string email, string password)
    {
        var client = _factory.CreateClient();
        await (await client.PostAsJsonAsync("/api/auth/web-login", new { email, password })).JsonAsync();
        return client;
    }

    private static async Task<JsonElement> MemberAsync(HttpClient owner, string wsId, string email) =>
        (await (await owner.GetAsync($"/api/auth/workspaces/{wsId}/members")).JsonAsync())
            .EnumerateArray().Single(m => m.GetProperty("email").GetString() == email);

    [Fact]
    public async Task Register_sign_in_invite_a_member_change_its_role_and_remove_it()
    {
        var anon = _factory.CreateClient();
        await (await anon.PostAsJsonAsync("/api/auth/register",
            new { email = "olivia@acme.test", password = "olivia-pass", name = "Olivia" })).JsonAsync();
        var owner = await WebLoginAsync("olivia@acme.test", "olivia-pass");

        var ws = await (await owner.PostAsJsonAsync("/api/auth/workspaces", new { Name = "Acme" })).JsonAsync();
        var wsId = ws.GetProperty("id").GetString()!;
        await (await owner.PostAsJsonAsync("/api/auth/web-select-workspace", new { WorkspaceId = wsId })).JsonAsync();
        Assert.Equal("Acme", (await (await owner.GetAsync("/api/auth/me")).JsonAsync()).GetProperty("workspaceName").GetString());
        (await owner.PutAsJsonAsync("/api/preferences", new
        {
            EmailSmtpHost = "127.0.0.1", EmailSmtpPort = _mail.Port, EmailSmtpUser = "robot@acme.test",
            EmailSmtpPassword = "smtp-secret", EmailUseTls = false,
        })).EnsureSuccessStatusCode();

        var invite = await (await owner.PostAsJsonAsync($"/api/auth/workspaces/{wsId}/members/invite",
            new { Email = "max@acme.test", Role = "Runner" })).JsonAsync();
        Assert.True(invite.GetProperty("emailSent").GetBoolean());
        var mail = await _mail.WaitForAsync("max@acme.test", "Acme");
        var token = Regex.Match(mail, @"/login\?invite=([^\s]+)").Groups[1].Value;

        var member = _factory.CreateClient();
        var preview = await (await member.GetAsync($"/api/auth/invites/{token}")).JsonAsync();
        Assert.Equal("max@acme.test", preview.GetProperty("inviteeEmail").GetString());
        await (await member.PostAsJsonAsync("/api/auth/invites/register",
            new { inviteToken = token, name = "Max", password = "max-pass-1" })).JsonAsync();
        member = await WebLoginAsync("max@acme.test", "max-pass-1");
        Assert.Equal("Runner", (await (await member.GetAsync("/api/auth/me")).JsonAsync()).GetProperty("role").GetString());
        Assert.Equal("Runner", (await MemberAsync(owner, wsId, "max@acme.test")).GetProperty("role").GetString());

        (await owner.PutAsJsonAsync($"/api/auth/workspaces/{wsId}/members/max@acme.test/role", new { Role = "Dev" }))
            .EnsureSuccessStatusCode();
        Assert.Equal("Dev", (await MemberAsync(owner, wsId, "max@acme.test")).GetProperty("role").GetString());
        Assert.Equal("Dev", (await (await member.GetAsync("/api/auth/me")).JsonAsync()).GetProperty("role").GetString());

        (await owner.DeleteAsync($"/api/auth/workspaces/{wsId}/members/max@acme.test")).EnsureSuccessStatusCode();
        Assert.Equal(HttpStatusCode.Forbidden, (await member.GetAsync("/api/bots")).StatusCode);
    }

    [Fact]
    public async Task A_short_password_and_a_used_invite_are_refused_with_their_errors()
    {
        var anon = _factory.CreateClient();
        var shortPw = await anon.PostAsJsonAsync("/api/auth/register",
            new { email = "sam@acme.test", password = "seven77", name = "Sam" });
        Assert.Equal(HttpStatusCode.BadRequest, shortPw.StatusCode);
        Assert.Contains("Password", await shortPw.Content.ReadAsStringAsync());

        var owner = await Api.SignInAsync(_factory);
        var invite = await (await owner.PostAsJsonAsync("/api/auth/workspaces/ws-dev/members/invite",
            new { Email = "una@acme.test", Role = "Monitor" })).JsonAsync();
        var token = invite.GetProperty("inviteUrl").GetString()!;
        var body = new { inviteToken = token, name = "Una", password = "una-pass-1" };
        await (await anon.PostAsJsonAsync("/api/auth/invites/register", body)).JsonAsync();

        var again = await anon.PostAsJsonAsync("/api/auth/invites/register", body);
        Assert.Equal(HttpStatusCode.Gone, again.StatusCode);
        Assert.Contains("already been used", await again.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task A_completed_job_is_reported_to_the_cloud_and_runs_past_the_limit_are_refused_with_the_trial_warning()
    {
        var client = _factory.CreateClient();
        var login = await (await client.PostAsJsonAsync("/api/auth/web-login", new { email = "dev@devseed.example", password = "dev123" })).JsonAsync();
        var runner = await FakeRunner.RegisterAsync(_factory, client, "usage-runner");
        var botId = await RunSetup.BotAsync(client, runner, "Usage bot");
        Assert.Equal(JsonValueKind.Null, (await (await client.GetAsync("/api/auth/me")).JsonAsync()).GetProperty("usageWarning").ValueKind);

        var jobId = await RunSetup.RunAsync(client, runner, botId, new { exitCode = 0, logTail = "ok" });
        await runner.ResultAsync(jobId, new { exitCode = 0, logTail = "ok" });

        var me = await _factory.RunWorkerUntilAsync<UsageReportWorker>(
            async () => await (await client.GetAsync("/api/auth/me")).JsonAsync(),
            m => m.GetProperty("usageWarning").ValueKind == JsonValueKind.String);
        Assert.StartsWith("You've used 1 of 1 executions", me.GetProperty("usageWarning").GetString());
        var refused = await client.PostAsJsonAsync($"/api/bots/{botId}/run", new { runnerId = runner.Id });
        Assert.Equal(HttpStatusCode.NotFound, refused.StatusCode);

        var select = () => client.PostAsJsonAsync("/api/auth/web-select-workspace", new { WorkspaceId = "ws-dev" });
        foreach (var body in new[] { login, await (await select()).JsonAsync() })
            Assert.StartsWith("Your free trial ends in 14 day(s).", body.GetProperty("trialWarning").GetString());
        using var test = new HttpClient();
        (await test.PostAsJsonAsync($"{_cloud.Url}/test/set-paid", new { email = "dev@devseed.example" })).EnsureSuccessStatusCode();
        Assert.Equal(JsonValueKind.Null, (await (await select()).JsonAsync()).GetProperty("trialWarning").ValueKind);
    }
}
