/*
 * Declares per-workspace LLM key storage. SaveAsync takes the plain key, and reads return a
 * decrypted key by id, the first key for a provider, or completion details.
 */
namespace TalvaTor.Backend.Services.Preferences
{
    public interface ILlmKeyRepository
    {
        Task<List<LlmKeyEntry>> ListAsync(string workspaceId);
        Task<LlmKeyEntry>       SaveAsync(string workspaceId, string provider, string label, string plainKey);
        Task<string?>           GetDecryptedAsync(string workspaceId, string keyId);
        Task<string?>           GetFirstForProviderAsync(string workspaceId, string provider);
        Task<LlmKeyForCompletion?> GetForCompletionAsync(string workspaceId, string keyId);
    }
}
