using TalvaTor.Shared.Auth;
using TalvaTor.Shared.Models;

namespace TalvaTor.Backend.Services.Runners;

/// <summary>
/// Authenticates runner agents by their X-Api-Key: only the key's hash is stored.
/// </summary>
public class RunnerAuthService
{
    private readonly IRunnerRepository _runners;

    public RunnerAuthService(IRunnerRepository runners) => _runners = runners;

    /// <summary>Null for a missing or unknown key.</summary>
    public async Task<Runner?> AuthenticateAsync(string? apiKey)
    {
        if (string.IsNullOrWhiteSpace(apiKey)) return null;
        return await _runners.GetByApiKeyHashAsync(RunnerApiKeyHelper.ComputeHash(apiKey));
    }
}
