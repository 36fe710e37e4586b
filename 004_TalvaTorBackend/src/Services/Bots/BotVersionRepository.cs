/*
 * Keeps numbered content snapshots of a bot in a bot_versions table, with rows scoped by both bot
 * id and workspace. SaveVersionAsync writes one snapshot and stamps its own UTC save time.
 * ListAsync and GetAsync read snapshots back through a shared Map, each on a connection that is
 * opened and disposed within the call. The caller chooses version numbers; nothing here assigns
 * them.
 */
using TalvaTor.Backend.Infrastructure.Database;

namespace TalvaTor.Backend.Services.Bots;

/// <summary>
/// Persists bot versions and retrieves the latest 20 of them.
/// </summary>
public class BotVersionRepository
{
    private readonly IDbConnectionFactory _db;
    public BotVersionRepository(IDbConnectionFactory db) { _db = db; }

    /// <summary>
    /// ON CONFLICT DO NOTHING silently skips a row that violates a uniqueness constraint, so saving
    /// an existing version number may keep the earlier snapshot and report nothing.
    /// </summary>
    public async Task SaveVersionAsync(string botId, string workspaceId, int version, string content,
        string? sessionContent = null, string? hash = null)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd  = conn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO bot_versions (id, bot_id, workspace_id, version, content, session_content, saved_at, hash)
            VALUES (@id, @bid, @wid, @ver, @content, @session, @sat, @hash)
            ON CONFLICT DO NOTHING
            """;
        // A fresh GUID is used on every call, so the id column is effectively never what causes
        // the insert to be skipped.
        cmd.AddParam("@id",       Guid.NewGuid().ToString());
        cmd.AddParam("@bid",      botId);
        cmd.AddParam("@wid",      workspaceId);
        cmd.AddParam("@ver",      version);
        cmd.AddParam("@content",  content);
        cmd.AddParam("@session",  sessionContent ?? (object)DBNull.Value);
        // The save time comes from the server clock rather than the caller, and it is written as a
        // round-trip string that Map parses back.
        cmd.AddParam("@sat",      DateTime.UtcNow.ToString("O"));
        cmd.AddParam("@hash",     hash ?? (object)DBNull.Value);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task<List<BotVersion>> ListAsync(string botId, string workspaceId)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd  = conn.CreateCommand();
        // Rows are ordered by version number, not by save time, and at most 20 are returned. For
        // versions 1 to 25 this yields 25 down to 6; older versions stay reachable only through
        // GetAsync.
        cmd.CommandText = """
            SELECT id, bot_id, workspace_id, version, content, session_content, saved_at, hash
            FROM bot_versions
            WHERE bot_id = @bid AND workspace_id = @wid
            ORDER BY version DESC
            LIMIT 20
            """;
        cmd.AddParam("@bid", botId);
        cmd.AddParam("@wid", workspaceId);
        var list = new List<BotVersion>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) list.Add(Map(r));
        return list;
    }

    public async Task<BotVersion?> GetAsync(string botId, string workspaceId, int version)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd  = conn.CreateCommand();
        cmd.CommandText = """
            SELECT id, bot_id, workspace_id, version, content, session_content, saved_at, hash
            FROM bot_versions
            WHERE bot_id = @bid AND workspace_id = @wid AND version = @ver
            LIMIT 1
            """;
        cmd.AddParam("@bid", botId);
        cmd.AddParam("@wid", workspaceId);
        cmd.AddParam("@ver", version);
        await using var r = await cmd.ExecuteReaderAsync();
        return await r.ReadAsync() ? Map(r) : null;
    }

    /// <summary>
    /// Most columns are read by fixed position, so the SELECT lists in ListAsync and GetAsync must
    /// keep id, bot_id, workspace_id, version, content, session_content and saved_at in that order.
    /// The two nullable columns are looked up by name and become null when NULL.
    /// </summary>
    private static BotVersion Map(System.Data.Common.DbDataReader r)
    {
        var sessionOrd = r.GetOrdinal("session_content");
        var hashOrd    = r.GetOrdinal("hash");
        return new BotVersion
        {
            Id              = r.GetString(0),
            BotId           = r.GetString(1),
            WorkspaceId     = r.GetString(2),
            Version         = r.GetInt32(3),
            Content         = r.GetString(4),
            SessionContent  = r.IsDBNull(sessionOrd) ? null : r.GetString(sessionOrd),
            SavedAt         = DateTime.Parse(r.GetString(6)),
            Hash            = r.IsDBNull(hashOrd) ? null : r.GetString(hashOrd),
        };
    }
}
