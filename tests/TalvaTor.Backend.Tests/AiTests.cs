using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using TalvaTor.Backend.Workers;

namespace TalvaTor.Backend.Tests;

/// <summary>LLM keys, test completions and AI error analysis against the LLM stand-in of stubs/.</summary>
public sealed class AiTests : IDisposable
{
    private readonly StubServer _llm = new("llm_providers.py");
    private readonly StubbedBackend _factory;

    public AiTests() => _factory = new StubbedBackend(new()
    {
        ["Ai:AnthropicBaseUrl"] = _llm.Url, ["Ai:OpenAIBaseUrl"] = _llm.Url, ["Ai:GeminiBaseUrl"] = _llm.Url,
    });

    public void Dispose()
    {
        _factory.Dispose();
        _llm.Dispose();
    }

    private static async Task<string> AddKeyAsync(HttpClient client, string provider, string key) =>
        (await (await client.PostAsJsonAsync("/api/preferences/llm-keys",
            new { provider, label = $"{provider} key", apiKey = key })).JsonAsync()).GetProperty("id").GetString()!;

    [Fact]
    public async Task Llm_keys_are_stored_encrypted_listed_without_secret_and_answer_a_test_completion()
    {
        var client = await Api.SignInAsync(_factory);
        foreach (var provider in new[] { "Anthropic", "OpenAI", "Gemini" })
        {
            var id = await AddKeyAsync(client, provider, $"sk-{provider}-secret");
            var done = await (await client.PostAsJsonAsync($"/api/preferences/llm-keys/{id}/complete",
                new { systemPrompt = "Answer briefly.", userMessage = $"Hello {provider}" })).JsonAsync();
            Assert.Equal($"Stand-in reply to: Hello {provider}", done.GetProperty("content").GetString());
        }

        var listed = await (await client.GetAsync("/api/preferences/llm-keys")).Content.ReadAsStringAsync();
        Assert.Contains("Gemini key", listed);
        Assert.DoesNotContain("secret", listed);

        await using var db = new SqliteConnection($"Data Source={Path.Combine(_factory.DataDir, "talvator.db")}");
        await db.OpenAsync();
        await using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT group_concat(encrypted_key) FROM workspace_llm_keys";
        var stored = (string)(await cmd.ExecuteScalarAsync())!;
        Assert.DoesNotContain("secret", stored);
    }

    [Fact]
    public async Task A_failed_job_with_error_capture_is_analysed_through_the_llm_and_shown_with_its_screenshot()
    {
        var client = await Api.SignInAsync(_factory);
        await AddKeyAsync(client, "Anthropic", "sk-analysis");
        var runner = await FakeRunner.RegisterAsync(_factory, client, "ai-runner");
        var botId = await RunSetup.BotAsync(client, runner, "Login bot");
        (await client.PutAsJsonAsync($"/api/bots/{botId}",
            new { name = "Login bot", runnerId = runner.Id, aiErrorAnalysisEnabled = true })).EnsureSuccessStatusCode();

        byte[] png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3];
        var jobId = await RunSetup.RunAsync(client, runner, botId, new
        {
            exitCode = 1, logTail = "Traceback ...",
            errorCapture = new
            {
                message = "Timeout 30000ms waiting for locator('#login-button')",
                screenshotBase64 = Convert.ToBase64String(png),
                pageSourceText = "<html><button id='sign-in'>Sign in</button></html>",
            },
        });

        var history = await (await client.GetAsync("/api/history?limit=20")).JsonAsync();
        var item = history.EnumerateArray().Single(h => h.GetProperty("id").GetString() == jobId);
        var reportId = item.GetProperty("errorReportId").GetString();
        var pending = await (await client.GetAsync($"/api/error-reports/{reportId}")).JsonAsync();
        Assert.Equal("pending", pending.GetProperty("analysisStatus").GetString());

        var report = await _factory.RunWorkerUntilAsync<ErrorAnalysisWorker>(
            async () => await (await client.GetAsync($"/api/error-reports/{reportId}")).JsonAsync(),
            r => r.GetProperty("analysisStatus").GetString() != "pending");

        Assert.Equal("done", report.GetProperty("analysisStatus").GetString());
        Assert.True(report.GetProperty("hasScreenshot").GetBoolean());
        foreach (var part in new[] { "analysisDescription", "analysisCause", "analysisSuggestion" })
            Assert.Contains("#login-button", report.GetProperty(part).GetString());
        Assert.Contains("sign-in", report.GetProperty("analysisCause").GetString());

        var shot = await client.GetAsync($"/api/error-reports/{reportId}/screenshot");
        Assert.Equal("image/png", shot.Content.Headers.ContentType?.MediaType);
        Assert.Equal(png, await shot.Content.ReadAsByteArrayAsync());
    }
}
