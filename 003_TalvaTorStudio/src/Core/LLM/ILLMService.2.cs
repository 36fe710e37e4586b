/*
 * Abstracts a language-model provider that completes requests and reports its configuration.
 */
namespace TalvaTor.Studio.Core.LLM;

public interface ILLMService
{
    string ProviderName { get; }

    Task<LLMResponse> CompleteAsync(LLMRequest request, CancellationToken cancellationToken = default);

    bool IsConfigured { get; }
}
