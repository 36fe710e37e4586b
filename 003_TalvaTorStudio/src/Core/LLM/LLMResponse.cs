namespace TalvaTor.Studio.Core.LLM;

/// <summary>
/// Result of one provider call. Failure is shown by Success being false, not by an exception.
/// </summary>
public record LLMResponse
{
    /// <summary>Raw model output text.</summary>
    public required string Content { get; init; }

    /// <summary>Provider name that produced this response (e.g. "Anthropic").</summary>
    public required string Provider { get; init; }

    /// <summary>Model identifier used by the provider.</summary>
    public required string Model { get; init; }

    /// <summary>
    /// Defaults to true, so only Failure or an explicit init marks a response as failed.
    /// </summary>
    public bool Success { get; init; } = true;
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Content and Model are empty on failure; the reason is in ErrorMessage.
    /// </summary>
    public static LLMResponse Failure(string provider, string error) =>
        new()
        {
            Content = string.Empty,
            Provider = provider,
            Model = string.Empty,
            Success = false,
            ErrorMessage = error
        };
}
