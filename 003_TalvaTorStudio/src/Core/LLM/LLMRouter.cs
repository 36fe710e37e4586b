namespace TalvaTor.Studio.Core.LLM;

/// <summary>
/// Selects and calls the best available <see cref="ILLMService"/> provider.
/// Configured providers are tried in the order supplied; the first successful response wins.
/// </summary>
public class LLMRouter
{
    private readonly IReadOnlyList<ILLMService> _all;

    public LLMRouter(IEnumerable<ILLMService> providers) =>
        _all = providers.ToList();

    public async Task<LLMResponse> CompleteAsync(
        LLMRequest request,
        CancellationToken cancellationToken = default)
    {
        // Configuration is checked on each call, so keys added or removed take effect without
        // rebuilding the router.
        var candidates = _all.Where(p => p.IsConfigured).ToList();

        if (candidates.Count == 0)
            return LLMResponse.Failure("none", "No LLM provider configured.");

        foreach (var provider in candidates)
        {
            // A failed provider does not stop the loop; the next one is tried. Exceptions from a
            // provider and cancellation are not caught here.
            var response = await provider.CompleteAsync(request, cancellationToken);
            if (response.Success)
                return response;
        }

        // Only a generic message is returned; the errors from each provider are discarded.
        return LLMResponse.Failure("all", "All providers failed.");
    }

    public bool HasAnyProvider => _all.Any(p => p.IsConfigured);
}
