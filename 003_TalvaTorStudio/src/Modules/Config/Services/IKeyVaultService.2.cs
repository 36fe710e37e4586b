/*
 * Stores AI API keys by provider; saving takes the plain key, lookups return the decrypted key or
 * null, and one check runs synchronously.
 */
using TalvaTor.Studio.Modules.Config.Models;

namespace TalvaTor.Studio.Modules.Config.Services;

public interface IKeyVaultService
{
    Task<IReadOnlyList<AiApiKey>> GetAllAsync();
    Task<string?> GetDecryptedKeyAsync(string keyId);
    Task<AiApiKey> SaveAsync(string provider, string label, string plainKey);
    Task DeleteAsync(string keyId);
    Task<string?> GetFirstKeyForProviderAsync(string provider);
    bool HasKeyForProvider(string provider);
}
