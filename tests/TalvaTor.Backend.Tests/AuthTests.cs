using System.Net;
using System.Net.Http.Json;

namespace TalvaTor.Backend.Tests;

public class AuthTests : IClassFixture<BackendFactory>
{
    private readonly BackendFactory _factory;
    public AuthTests(BackendFactory factory) => _factory = factory;

    [Fact]
    public async Task Studio_login_and_workspace_token_reach_the_bots_list()
    {
        var client = await Api.SignInAsync(_factory);
        var bots = await (await client.GetAsync("/api/bots")).JsonAsync();
        Assert.Equal(System.Text.Json.JsonValueKind.Array, bots.ValueKind);
    }

    [Fact]
    public async Task Wrong_password_is_refused()
    {
        var resp = await _factory.CreateClient().PostAsJsonAsync("/api/auth/login",
            new { email = "dev@devseed.example", password = "wrong" });
        Assert.Equal(HttpStatusCode.Unauthorized, resp.StatusCode);
    }

    [Fact]
    public async Task Web_login_cookie_identifies_the_user_and_role_until_logout()
    {
        var client = _factory.CreateClient();
        var login = await client.PostAsJsonAsync("/api/auth/web-login",
            new { email = "dev@devseed.example", password = "dev123" });
        login.EnsureSuccessStatusCode();
        Assert.Contains(login.Headers.GetValues("Set-Cookie"), c => c.StartsWith("norderen_session="));

        var me = await (await client.GetAsync("/api/auth/me")).JsonAsync();
        Assert.Equal("dev@devseed.example", me.GetProperty("email").GetString());
        Assert.Equal("Owner", me.GetProperty("role").GetString());

        (await client.PostAsync("/api/auth/web-logout", null)).EnsureSuccessStatusCode();
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/auth/me")).StatusCode);
    }

    [Fact]
    public async Task Backend_serves_the_web_app_and_its_client_routes()
    {
        var client = _factory.CreateClient();
        var index = await client.GetStringAsync("/login");
        Assert.Contains("_framework/blazor.webassembly.js", index);
        (await client.GetAsync("/_framework/blazor.webassembly.js")).EnsureSuccessStatusCode();
        (await client.GetAsync("/api/health/db")).EnsureSuccessStatusCode();
    }
}
