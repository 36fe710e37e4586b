using System;
using System.Collections.Generic;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TalvaTor.Studio.Services.Api;

/// <summary>One saved LLM provider key, for the AI action's picker. The raw key itself is never readable.</summary>
public record LlmKeyOption(string Id, string Provider, string Label, DateTime CreatedAt)
{
    /// <summary>What the picker shows, e.g. "OpenAI — my work key". Unlabelled keys show just the provider name.</summary>
    public string DisplayLabel => string.IsNullOrEmpty(Label) ? Provider : $"{Provider} — {Label}";
}

/// <summary>
/// The outcome of one AI completion request.
///
/// <para><c>Success</c> means the backend answered the request. <c>Error</c> is set only when the request could not
/// be completed at all.</para>
/// </summary>
public record AiCompletionOutcome(bool Success, string Content, string? Error);

/// <summary>
/// Client for the backend's AI completion endpoints. The endpoints return the model's raw text.
/// </summary>
public class AiActionApi
{
    private readonly ApiClient _api;

    public AiActionApi(ApiClient api) => _api = api;

    /// <summary>Every key saved in the current workspace, without the secrets themselves.</summary>
    public async Task<List<LlmKeyOption>> ListKeysAsync(CancellationToken ct = default)
        => await _api.GetAsync<List<LlmKeyOption>>("/api/preferences/llm-keys", ct) ?? new();

    /// <summary>
    /// Never throws: any failure, including SessionExpiredException and cancellation, becomes an
    /// outcome with Success false.
    /// </summary>
    public async Task<AiCompletionOutcome> CompleteAsync(string keyId, string systemPrompt, string userMessage,
        CancellationToken ct = default)
    {
        try
        {
            // keyId goes into the path unescaped, so it must be a plain id.
            var res = await _api.PostAsync<CompleteResponseBody>(
                $"/api/preferences/llm-keys/{keyId}/complete", new { systemPrompt, userMessage }, ct);
            // A null body or missing content still counts as success, with empty text.
            return new AiCompletionOutcome(true, res?.Content ?? "", null);
        }
        catch (Exception ex)
        {
            return new AiCompletionOutcome(false, "", ex.Message);
        }
    }

    /// <summary>
    /// Bound case-insensitively, so a "content" field fills Content.
    /// </summary>
    private record CompleteResponseBody(string Content);
}
