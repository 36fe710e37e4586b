/*
 * Sends one LLMRequest to Anthropic's Messages endpoint as a single user turn plus a system
 * prompt, and returns the first content block's text as an LLMResponse. The key is read from the
 * vault on every call, so a key stored after construction is used without rebuilding the service.
 * Every exception after the key check becomes a failed LLMResponse rather than propagating, which
 * lets LLMRouter move on to its next provider. Non-success statuses, network errors, unexpected
 * JSON and cancellation all take this route.
 */
using System.Net.Http.Json;
using System.Text.Json;
using TalvaTor.Studio.Modules.Config.Services;

namespace TalvaTor.Studio.Core.LLM.Providers;

/// <summary>
/// LLM provider backed by Anthropic's Messages API (claude-sonnet-4-5).
/// API key is resolved from the Key Vault under the "Anthropic" provider name.
/// </summary>
public class AnthropicLLMService : ILLMService
{
    private readonly IKeyVaultService _vault;
    private readonly HttpClient _http;

    private const string Model       = "claude-sonnet-4-5";
    private const string ApiVersion  = "2023-06-01";

    /// <summary>
    /// Base address of the API: the TALVATOR_ANTHROPIC_BASE_URL environment variable when set,
    /// else Anthropic's own.
    /// </summary>
    private static string BaseUrl =>
        Environment.GetEnvironmentVariable("TALVATOR_ANTHROPIC_BASE_URL") is { Length: > 0 } url
            ? url.TrimEnd('/')
            : "https://api.anthropic.com";

    public AnthropicLLMService(IKeyVaultService vault)
    {
        _vault = vault;
        _http  = new HttpClient();
    }

    public string ProviderName  => "Anthropic";
    /// <summary>
    /// Only checks that a key exists; CompleteAsync fetches it again and still fails if the stored
    /// value is blank.
    /// </summary>
    public bool   IsConfigured  => _vault.HasKeyForProvider("Anthropic");

    public async Task<LLMResponse> CompleteAsync(
        LLMRequest request,
        CancellationToken cancellationToken = default)
    {
        var apiKey = await _vault.GetFirstKeyForProviderAsync("Anthropic");
        // A whitespace-only key counts as missing and returns before any HTTP request is built.
        if (string.IsNullOrWhiteSpace(apiKey))
            return LLMResponse.Failure(ProviderName, "API key not configured.");

        try
        {
            var payload = new
            {
                model      = Model,
                max_tokens = request.MaxTokens,
                system     = request.SystemPrompt,
                messages   = new[]
                {
                    new { role = "user", content = request.UserMessage }
                },
            };

            using var req = new HttpRequestMessage(HttpMethod.Post,
                                                   $"{BaseUrl}/v1/messages");
            req.Headers.Add("x-api-key",             apiKey);
            req.Headers.Add("anthropic-version",     ApiVersion);
            req.Content = JsonContent.Create(payload);

            var resp = await _http.SendAsync(req, cancellationToken);
            // Throws on any non-2xx status, and the catch turns that into a failure carrying only
            // the exception message, so the API's error body is never read.
            resp.EnsureSuccessStatusCode();

            var stream = await resp.Content.ReadAsStreamAsync(cancellationToken);
            // Only element 0 of "content" is read; an empty array or a first block without "text"
            // throws and ends up as a failure.
            using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);

            // Response shape: { "content": [ { "type": "text", "text": "..." } ], ... }
            var text = doc.RootElement
                .GetProperty("content")[0]
                .GetProperty("text")
                .GetString() ?? string.Empty;

            // Model reports the constant sent in the request, not a value read from the response.
            return new LLMResponse
            {
                Content  = text,
                Provider = ProviderName,
                Model    = Model,
            };
        }
        catch (Exception ex)
        {
            return LLMResponse.Failure(ProviderName, ex.Message);
        }
    }
}
