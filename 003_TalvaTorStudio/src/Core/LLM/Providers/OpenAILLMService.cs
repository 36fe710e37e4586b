using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using TalvaTor.Studio.Modules.Config.Services;

namespace TalvaTor.Studio.Core.LLM.Providers;

/// <summary>
/// LLM provider backed by OpenAI's Chat Completions API (gpt-4o).
/// API key is resolved from the Key Vault under the "OpenAI" provider name.
/// </summary>
public class OpenAILLMService : ILLMService
{
    private readonly IKeyVaultService _vault;
    private readonly HttpClient _http;

    private const string Model = "gpt-4o";

    /// <summary>
    /// Base address of the API: the TALVATOR_OPENAI_BASE_URL environment variable when set,
    /// else OpenAI's own.
    /// </summary>
    private static string BaseUrl =>
        Environment.GetEnvironmentVariable("TALVATOR_OPENAI_BASE_URL") is { Length: > 0 } url
            ? url.TrimEnd('/')
            : "https://api.openai.com/v1";

    public OpenAILLMService(IKeyVaultService vault)
    {
        _vault = vault;
        // One HttpClient is kept for the service's lifetime and reused for every request.
        _http  = new HttpClient();
    }

    public string ProviderName  => "OpenAI";
    public bool   IsConfigured  => _vault.HasKeyForProvider("OpenAI");

    public async Task<LLMResponse> CompleteAsync(
        LLMRequest request,
        CancellationToken cancellationToken = default)
    {
        // The key is read from the vault on each call, so a key changed in the vault applies to
        // the next request.
        var apiKey = await _vault.GetFirstKeyForProviderAsync("OpenAI");
        if (string.IsNullOrWhiteSpace(apiKey))
            return LLMResponse.Failure(ProviderName, "API key not configured.");

        try
        {
            // As with Anthropic, only the model, token limit, system prompt and one user message
            // are sent.
            var payload = new
            {
                model      = Model,
                max_tokens = request.MaxTokens,
                messages   = new[]
                {
                    new { role = "system", content = request.SystemPrompt },
                    new { role = "user",   content = request.UserMessage },
                },
            };

            using var req = new HttpRequestMessage(HttpMethod.Post, $"{BaseUrl}/chat/completions");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
            req.Content = JsonContent.Create(payload);

            var resp = await _http.SendAsync(req, cancellationToken);
            // A non-success status throws and ends up in the catch below as a failed response.
            resp.EnsureSuccessStatusCode();

            var stream = await resp.Content.ReadAsStreamAsync(cancellationToken);
            using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);

            // Response shape: { "choices": [ { "message": { "role": "assistant", "content": "..." } } ], ... }
            var text = doc.RootElement
                .GetProperty("choices")[0]
                .GetProperty("message")
                .GetProperty("content")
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
