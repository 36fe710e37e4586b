/*
 * Stores and reads per-workspace LLM API keys in workspace_llm_keys. Each key is encrypted through
 * WorkspaceSecretCrypto under a key derived from the workspace id. Listing returns only metadata,
 * and plaintext comes out only through the decrypting lookups. Every query also filters on
 * workspace_id, so a key id from another workspace behaves like a missing one and returns null.
 * Decryption therefore always runs with the same workspace id that was used to encrypt.
 */
using TalvaTor.Backend.Infrastructure.Database;

namespace TalvaTor.Backend.Services.Preferences;

public class LlmKeyRepository : ILlmKeyRepository
{
    private readonly IDbConnectionFactory _db;
    private readonly WorkspaceSecretCrypto _crypto;

    public LlmKeyRepository(IDbConnectionFactory db, WorkspaceSecretCrypto crypto)
    {
        _db = db;
        _crypto = crypto;
    }

    /// <summary>
    /// Returns entries newest first. created_at is stored as a round-trip "O" string, and
    /// DateTime.Parse turns it back into a DateTime.
    /// </summary>
    public async Task<List<LlmKeyEntry>> ListAsync(string workspaceId)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id, provider, label, created_at FROM workspace_llm_keys\n" +
            "WHERE workspace_id = @wid ORDER BY created_at DESC";
        cmd.AddParam("@wid", workspaceId);
        var list = new List<LlmKeyEntry>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            list.Add(new LlmKeyEntry(
                r.GetString(0), r.GetString(1), r.GetString(2), DateTime.Parse(r.GetString(3))));
        }
        return list;
    }

    /// <summary>
    /// The id is a fresh GUID string. The returned entry is built from the values just written,
    /// without reading the row back.
    /// </summary>
    public async Task<LlmKeyEntry> SaveAsync(string workspaceId, string provider, string label, string plainKey)
    {
        var id = Guid.NewGuid().ToString();
        var now = DateTime.UtcNow.ToString("O");
        var enc = _crypto.Encrypt(workspaceId, plainKey);

        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "INSERT INTO workspace_llm_keys (id, workspace_id, provider, label, encrypted_key, created_at)\n" +
            "VALUES (@id, @wid, @prov, @label, @enc, @cat)";
        cmd.AddParam("@id", id);
        cmd.AddParam("@wid", workspaceId);
        cmd.AddParam("@prov", provider);
        cmd.AddParam("@label", label);
        cmd.AddParam("@enc", enc);
        cmd.AddParam("@cat", now);
        await cmd.ExecuteNonQueryAsync();
        return new LlmKeyEntry(id, provider, label, DateTime.Parse(now));
    }

    public async Task<string?> GetDecryptedAsync(string workspaceId, string keyId)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT encrypted_key FROM workspace_llm_keys WHERE id = @id AND workspace_id = @wid";
        cmd.AddParam("@id", keyId);
        cmd.AddParam("@wid", workspaceId);
        // ExecuteScalarAsync yields no string when there is no matching row, which maps to a null
        // result instead of a decrypt attempt.
        var b = await cmd.ExecuteScalarAsync() as string;
        return b is null ? null : _crypto.Decrypt(workspaceId, b);
    }

    /// <summary>
    /// Picks the most recently created key for the provider and then decrypts it through
    /// GetDecryptedAsync, which opens a second connection. The result is null when the workspace
    /// has no key for that provider.
    /// </summary>
    public async Task<string?> GetFirstForProviderAsync(string workspaceId, string provider)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id FROM workspace_llm_keys\n" +
            "WHERE workspace_id = @wid AND provider = @prov\n" +
            "ORDER BY created_at DESC LIMIT 1";
        cmd.AddParam("@wid", workspaceId);
        cmd.AddParam("@prov", provider);
        var b = await cmd.ExecuteScalarAsync() as string;
        return b is null ? null : await GetDecryptedAsync(workspaceId, b);
    }

    /// <summary>
    /// Returns the provider together with the decrypted key in one query, or null when the id does
    /// not exist in this workspace.
    /// </summary>
    public async Task<LlmKeyForCompletion?> GetForCompletionAsync(string workspaceId, string keyId)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT provider, encrypted_key FROM workspace_llm_keys WHERE id = @id AND workspace_id = @wid";
        cmd.AddParam("@id", keyId);
        cmd.AddParam("@wid", workspaceId);
        await using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync()) return null;
        var provider = r.GetString(0);
        var apiKey = _crypto.Decrypt(workspaceId, r.GetString(1));
        return new LlmKeyForCompletion(provider, apiKey);
    }
}
