using System.Net.Http.Json;
using System.Text.Json;
using TalvaTor.Studio.Modules.Config.Services;

namespace TalvaTor.Studio.Core.LLM.Providers;

/// <summary>
/// LLM provider backed by Google's Gemini generateContent API (gemini-2.5-flash).
/// API key is resolved from the Key Vault under the "Gemini" provider name.
/// </summary>
public class GeminiLLMService : ILLMService
{
    private readonly IKeyVaultService _vault;
    private readonly HttpClient _http;

    private const string Model = "gemini-2.5-flash";

    /// <summary>
    /// Base address of the API: the TALVATOR_GEMINI_BASE_URL environment variable when set,
    /// else Google's own.
    /// </summary>
    private static string BaseUrl =>
        Environment.GetEnvironmentVariable("TALVATOR_GEMINI_BASE_URL") is { Length: > 0 } url
            ? url.TrimEnd('/')
            : "https://generativelanguage.googleapis.com";

    public GeminiLLMService(IKeyVaultService vault)
    {
        _vault = vault;
        // One HttpClient is kept for the service's lifetime and reused for every request.
        _http  = new HttpClient();
    }

    public string ProviderName  => "Gemini";
    public bool   IsConfigured  => _vault.HasKeyForProvider("Gemini");

    public async Task<LLMResponse> CompleteAsync(
        LLMRequest request,
        CancellationToken cancellationToken = default)
    {
        // The key is read from the vault on each call, so a key changed in the vault applies to
        // the next request.
        var apiKey = await _vault.GetFirstKeyForProviderAsync("Gemini");
        if (string.IsNullOrWhiteSpace(apiKey))
            return LLMResponse.Failure(ProviderName, "API key not configured.");

        try
        {
            // As with Anthropic, only the token limit, system prompt and one user message are sent.
            var payload = new
            {
                systemInstruction = new { parts = new[] { new { text = request.SystemPrompt } } },
                contents = new[]
                {
                    new { role = "user", parts = new[] { new { text = request.UserMessage } } }
                },
                generationConfig = new { maxOutputTokens = request.MaxTokens },
            };

            using var req = new HttpRequestMessage(HttpMethod.Post,
                                                   $"{BaseUrl}/v1beta/models/{Model}:generateContent");
            req.Headers.Add("x-goog-api-key", apiKey);
            req.Content = JsonContent.Create(payload);

            var resp = await _http.SendAsync(req, cancellationToken);
            // A non-success status throws and ends up in the catch below as a failed response.
            resp.EnsureSuccessStatusCode();

            var stream = await resp.Content.ReadAsStreamAsync(cancellationToken);
            using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);

            // Response shape: { "candidates": [ { "content": { "parts": [ { "text": "..." } ] } } ], ... }
            var text = doc.RootElement
                .GetProperty("candidates")[0]
                .GetProperty("content")
                .GetProperty("parts")[0]
                .GetProperty("text")
                .GetString() ?? string.Empty;

            return new LLMResponse
            {
                Content  = text,
                Provider = ProviderName,
                Model    = Model,
            };
        }
        catch (Exception ex)
        {
            // Every error becomes a failure, so the router moves on to the next provider.
            return LLMResponse.Failure(ProviderName, ex.Message);
        }
    }
}
