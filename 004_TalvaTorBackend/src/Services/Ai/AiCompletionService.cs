using System.Net.Http.Json;
using System.Text.Json;

namespace TalvaTor.Backend.Services.Ai;

/// <summary>Outcome of one completion: the reply text, or the error that stopped it.</summary>
public record AiCompletionResult(bool Success, string Content, string? Error);

/// <summary>
/// One-shot chat completion with a workspace's LLM key, for the providers the web offers:
/// Anthropic, OpenAI and Gemini. Each provider's base URL is a setting
/// (<c>Ai:AnthropicBaseUrl</c>, <c>Ai:OpenAIBaseUrl</c>, <c>Ai:GeminiBaseUrl</c>) that defaults
/// to the provider's own address.
/// </summary>
public class AiCompletionService
{
    private readonly IHttpClientFactory _http;
    private readonly IConfiguration _config;

    public AiCompletionService(IHttpClientFactory http, IConfiguration config)
    {
        _http = http;
        _config = config;
    }

    public async Task<AiCompletionResult> CompleteAsync(string provider, string apiKey, string systemPrompt,
                                                        string userMessage, CancellationToken ct = default)
    {
        try
        {
            using var req = provider switch
            {
                "Anthropic" => Anthropic(apiKey, systemPrompt, userMessage),
                "OpenAI"    => OpenAI(apiKey, systemPrompt, userMessage),
                "Gemini"    => Gemini(apiKey, systemPrompt, userMessage),
                _           => null,
            };
            if (req is null) return new(false, "", $"Unknown AI provider '{provider}'.");

            using var resp = await _http.CreateClient().SendAsync(req, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
                return new(false, "", $"{provider} answered {(int)resp.StatusCode}: {body}");

            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            var text = provider switch
            {
                "Anthropic" => root.GetProperty("content")[0].GetProperty("text").GetString(),
                "OpenAI"    => root.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString(),
                _           => root.GetProperty("candidates")[0].GetProperty("content").GetProperty("parts")[0]
                                   .GetProperty("text").GetString(),
            };
            return new(true, text ?? "", null);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or KeyNotFoundException
                                       or IndexOutOfRangeException or InvalidOperationException
                                       or TaskCanceledException)
        {
            return new(false, "", ex.Message);
        }
    }

    private string BaseUrl(string provider, string fallback) =>
        (_config[$"Ai:{provider}BaseUrl"] ?? fallback).TrimEnd('/');

    private HttpRequestMessage Anthropic(string apiKey, string system, string user)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl("Anthropic", "https://api.anthropic.com") + "/v1/messages")
        {
            Content = JsonContent.Create(new
            {
                model = _config["Ai:AnthropicModel"] ?? "claude-sonnet-4-5",
                max_tokens = 1024,
                system,
                messages = new[] { new { role = "user", content = user } },
            }),
        };
        req.Headers.Add("x-api-key", apiKey);
        req.Headers.Add("anthropic-version", "2023-06-01");
        return req;
    }

    private HttpRequestMessage OpenAI(string apiKey, string system, string user)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl("OpenAI", "https://api.openai.com") + "/v1/chat/completions")
        {
            Content = JsonContent.Create(new
            {
                model = _config["Ai:OpenAIModel"] ?? "gpt-4o-mini",
                messages = new[]
                {
                    new { role = "system", content = system },
                    new { role = "user", content = user },
                },
            }),
        };
        req.Headers.Authorization = new("Bearer", apiKey);
        return req;
    }

    private HttpRequestMessage Gemini(string apiKey, string system, string user)
    {
        var model = _config["Ai:GeminiModel"] ?? "gemini-2.0-flash";
        var req = new HttpRequestMessage(HttpMethod.Post,
            BaseUrl("Gemini", "https://generativelanguage.googleapis.com") + $"/v1beta/models/{model}:generateContent")
        {
            Content = JsonContent.Create(new
            {
                systemInstruction = new { parts = new[] { new { text = system } } },
                contents = new[] { new { role = "user", parts = new[] { new { text = user } } } },
            }),
        };
        req.Headers.Add("x-goog-api-key", apiKey);
        return req;
    }
}
