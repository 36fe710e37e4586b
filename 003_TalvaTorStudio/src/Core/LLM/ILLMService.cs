namespace TalvaTor.Studio.Core.LLM;

/// <summary>Uniform interface for LLM providers.</summary>
public interface ILLMService
{
    /// <summary>Returns false when required API keys are not configured in the vault.</summary>
    bool IsConfigured { get; }

    /// <summary>Sends a request and returns the provider's response.</summary>
    Task<LLMResponse> CompleteAsync(LLMRequest request, CancellationToken cancellationToken = default);
}
