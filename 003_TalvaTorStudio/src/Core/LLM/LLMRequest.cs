namespace TalvaTor.Studio.Core.LLM;

/// <summary>
/// Immutable request passed unchanged to every provider the router tries.
/// </summary>
public record LLMRequest
{
    /// <summary>System-level instruction (role, constraints, output format).</summary>
    public required string SystemPrompt { get; init; }

    /// <summary>The user turn sent to the model.</summary>
    public required string UserMessage { get; init; }

    /// <summary>When true, the provider is asked to return raw JSON (no markdown fences).</summary>
    public bool ForceJson { get; init; } = true;

    /// <summary>
    /// The upper limit on tokens the provider may generate in its reply.
    /// </summary>
    public int MaxTokens { get; init; } = 4096;

    /// <summary>Sampling temperature (0–1). Lower = more deterministic.</summary>
    public float Temperature { get; init; } = 0f;
}
