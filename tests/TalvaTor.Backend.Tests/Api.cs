using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace TalvaTor.Backend.Tests;

/// <summary>Signs in as the dev seed user the way the Studio does and calls the API with the workspace token.</summary>
public static class Api
{
    public static async Task<HttpClient> SignInAsync(BackendFactory factory)
    {
        var client = factory.CreateClient();
        var login = await client.PostAsJsonAsync("/api/auth/login",
            new { email = "dev@devseed.example", password = "dev123" });
        login.EnsureSuccessStatusCode();
        var userToken = (await login.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("accessToken").GetString();

        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", userToken);
        var select = await client.PostAsJsonAsync("/api/auth/select-workspace", new { workspaceId = "ws-dev" });
        select.EnsureSuccessStatusCode();
        var wsToken = (await select.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("accessToken").GetString();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", wsToken);
        return client;
    }

    public static async Task<JsonElement> JsonAsync(this HttpResponseMessage resp)
    {
        var body = await resp.Content.ReadAsStringAsync();
        Assert.True(resp.IsSuccessStatusCode, $"{(int)resp.StatusCode} {resp.RequestMessage?.RequestUri}: {body}");
        return JsonDocument.Parse(body).RootElement.Clone();
    }
}
