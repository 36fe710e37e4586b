using TalvaTor.Studio.Modules.Config.Models;

namespace TalvaTor.Studio.Modules.Config.Services;

/// <summary>
/// Stores AI service keys encrypted; every lookup by provider ignores case.
/// </summary>
public interface IKeyVaultService
{
    Task<IReadOnlyList<AiApiKey>> GetAllAsync();
    /// <summary>Returns the plain-text key for <paramref name="keyId"/>, or null if not found.</summary>
    Task<string?> GetDecryptedKeyAsync(string keyId);
    /// <summary>
    /// Always adds a new entry, so one provider can hold several keys and the first saved one wins.
    /// </summary>
    Task<AiApiKey> SaveAsync(string provider, string label, string plainKey);
    Task DeleteAsync(string keyId);
    /// <summary>Returns the first saved API key for the given provider, or null if none.</summary>
    Task<string?> GetFirstKeyForProviderAsync(string provider);
    bool HasKeyForProvider(string provider);
}
