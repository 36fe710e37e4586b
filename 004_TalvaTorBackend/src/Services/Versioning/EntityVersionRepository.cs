/*
 * Stores and reads numbered snapshots of an entity's JSON content, keyed by workspace, entity type
 * and entity id. SaveVersionAsync assigns one above the current maximum, so an entity's saves get
 * 1, 2, 3 and so on. ListAsync returns the latest 20, newest first, and GetAsync fetches one exact
 * number. Every method opens its own connection, and all rows are mapped through Map.
 */
using TalvaTor.Backend.Infrastructure.Database;

namespace TalvaTor.Backend.Services.Versioning;

public class EntityVersionRepository : IEntityVersionRepository
{
    private readonly IDbConnectionFactory _db;
    /// <summary>
    /// Being static, the lock is shared by every instance and serializes all version saves in the
    /// process, across all entities rather than per entity.
    /// </summary>
    private static readonly SemaphoreSlim _saveLock = new(1, 1);
    public EntityVersionRepository(IDbConnectionFactory db) => _db = db;

    public async Task<int> SaveVersionAsync(string workspaceId, string entityType, string entityId,
        string contentJson, string createdBy, CancellationToken ct = default)
    {
        await using var conn = await _db.OpenAsync(ct);

        await _saveLock.WaitAsync(ct);
        try
        {
            // Get next version number
            await using var maxCmd = conn.CreateCommand();
            // Read-then-insert runs under _saveLock, so concurrent saves in this process cannot read
            // the same maximum.
            maxCmd.CommandText = """
                SELECT COALESCE(MAX(version), 0) FROM entity_versions
                WHERE workspace_id = @wid AND entity_type = @etype AND entity_id = @eid
                """;
            maxCmd.AddParam("@wid", workspaceId);
            maxCmd.AddParam("@etype", entityType);
            maxCmd.AddParam("@eid", entityId);
            // COALESCE turns "no rows yet" into 0, so the first save of an entity gets version 1.
            var maxVer = Convert.ToInt32(await maxCmd.ExecuteScalarAsync(ct));
            var nextVersion = maxVer + 1;

            await using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                INSERT INTO entity_versions (id, workspace_id, entity_type, entity_id, version, content_json, created_by, created_at)
                VALUES (@id, @wid, @etype, @eid, @ver, @content, @by, @cat)
                """;
            cmd.AddParam("@id", Guid.NewGuid().ToString());
            cmd.AddParam("@wid", workspaceId);
            cmd.AddParam("@etype", entityType);
            cmd.AddParam("@eid", entityId);
            cmd.AddParam("@ver", nextVersion);
            cmd.AddParam("@content", contentJson);
            cmd.AddParam("@by", createdBy);
            // created_at is stored as a round-trip "O" string, which Map reads back with
            // DateTime.Parse.
            cmd.AddParam("@cat", DateTime.UtcNow.ToString("O"));
            await cmd.ExecuteNonQueryAsync(ct);

            return nextVersion;
        }
        finally
        {
            // Releasing in finally means a failed query or a cancellation after the lock was taken
            // does not block later saves.
            _saveLock.Release();
        }
    }

    /// <summary>
    /// Returns at most 20 entries, highest version first; older versions are still reachable
    /// through GetAsync. An unknown entity gives an empty list.
    /// </summary>
    public async Task<List<EntityVersionEntry>> ListAsync(string workspaceId, string entityType,
        string entityId, CancellationToken ct = default)
    {
        await using var conn = await _db.OpenAsync(ct);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT id, workspace_id, entity_type, entity_id, version, content_json, created_by, created_at
            FROM entity_versions
            WHERE workspace_id = @wid AND entity_type = @etype AND entity_id = @eid
            ORDER BY version DESC
            LIMIT 20
            """;
        cmd.AddParam("@wid", workspaceId);
        cmd.AddParam("@etype", entityType);
        cmd.AddParam("@eid", entityId);

        var list = new List<EntityVersionEntry>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) list.Add(Map(r));
        return list;
    }

    /// <summary>
    /// Returns null when that exact version does not exist for the entity.
    /// </summary>
    public async Task<EntityVersionEntry?> GetAsync(string workspaceId, string entityType,
        string entityId, int version, CancellationToken ct = default)
    {
        await using var conn = await _db.OpenAsync(ct);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT id, workspace_id, entity_type, entity_id, version, content_json, created_by, created_at
            FROM entity_versions
            WHERE workspace_id = @wid AND entity_type = @etype AND entity_id = @eid AND version = @ver
            LIMIT 1
            """;
        cmd.AddParam("@wid", workspaceId);
        cmd.AddParam("@etype", entityType);
        cmd.AddParam("@eid", entityId);
        cmd.AddParam("@ver", version);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        return await r.ReadAsync(ct) ? Map(r) : null;
    }

    /// <summary>
    /// Columns are read by name, so their order in the SELECT does not matter; each column is
    /// expected to be non-null.
    /// </summary>
    private static EntityVersionEntry Map(System.Data.Common.DbDataReader r) => new()
    {
        Id = r.GetString(r.GetOrdinal("id")),
        WorkspaceId = r.GetString(r.GetOrdinal("workspace_id")),
        EntityType = r.GetString(r.GetOrdinal("entity_type")),
        EntityId = r.GetString(r.GetOrdinal("entity_id")),
        Version = r.GetInt32(r.GetOrdinal("version")),
        ContentJson = r.GetString(r.GetOrdinal("content_json")),
        CreatedBy = r.GetString(r.GetOrdinal("created_by")),
        CreatedAt = DateTime.Parse(r.GetString(r.GetOrdinal("created_at")))
    };
}
