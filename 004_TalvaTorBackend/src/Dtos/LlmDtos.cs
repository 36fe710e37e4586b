/*
 * Records for saving LLM keys and for running one completion from a system prompt and a user
 * message.
 */
namespace TalvaTor.Backend.Dtos;

// ── LLM Keys ─────────────────────────────────────────────────────────────────

public record SaveLlmKeyRequest(string Provider, string Label, string ApiKey);
/// <summary>
/// Unlike the save request, it has no ApiKey field.
/// </summary>
public record LlmKeyDto(string Id, string Provider, string Label, DateTime CreatedAt);

// ── Complete ──────────────────────────────────────────────────────────────────

public record CompleteLlmRequest(string SystemPrompt, string UserMessage);
public record CompleteLlmResponse(string Content);
