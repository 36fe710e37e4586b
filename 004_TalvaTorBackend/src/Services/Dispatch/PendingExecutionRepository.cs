/*
 * Removes and returns the next waiting execution from the pending_executions table, highest
 * priority first and oldest first among equal priorities. For example, with priorities 5 and 1
 * waiting, the 5 is taken first. Map turns the returned columns into a PendingExecution.
 */
using System.Diagnostics.CodeAnalysis;
using System.Data.Common;
using TalvaTor.Backend.Infrastructure.Database;
using TalvaTor.Shared.Models;

namespace TalvaTor.Backend.Services.Dispatch;

public class PendingExecutionRepository : IPendingExecutionRepository
{
    private readonly IDbConnectionFactory _db;

    public PendingExecutionRepository(IDbConnectionFactory db)
    {
        _db = db;
    }

    public async Task<PendingExecution?> DequeueNextAsync()
    {
        // DELETE ... RETURNING atômico evita dispatch duplicado mesmo que o timer
        // tente rodar dois ciclos em paralelo.
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"DELETE FROM pending_executions
WHERE id = (
    SELECT id FROM pending_executions
    ORDER BY priority DESC, enqueued_at ASC
    LIMIT 1
)
RETURNING id, workspace_id, target_type, target_id, target_name,
          bot_file_path, priority, enqueued_at, requested_by";
        await using var r = await cmd.ExecuteReaderAsync();
        // An empty table yields null. A returned row is already deleted, so the caller holds the
        // only copy of that item.
        if (!await r.ReadAsync()) return null;
        return Map(r);
    }

    /// <summary>
    /// enqueued_at is stored as text and parsed back with DateTime.Parse. bot_file_path and
    /// requested_by may be NULL and map to null.
    /// </summary>
    private static PendingExecution Map(DbDataReader r) => new()
    {
        Id = r.GetString(r.GetOrdinal("id")),
        WorkspaceId = r.GetString(r.GetOrdinal("workspace_id")),
        TargetType = r.GetString(r.GetOrdinal("target_type")),
        TargetId = r.GetString(r.GetOrdinal("target_id")),
        TargetName = r.GetString(r.GetOrdinal("target_name")),
        BotFilePath = r.IsDBNull(r.GetOrdinal("bot_file_path")) ? null : r.GetString(r.GetOrdinal("bot_file_path")),
        Priority = r.GetInt32(r.GetOrdinal("priority")),
        EnqueuedAt = DateTime.Parse(r.GetString(r.GetOrdinal("enqueued_at"))),
        RequestedBy = r.IsDBNull(r.GetOrdinal("requested_by")) ? null : r.GetString(r.GetOrdinal("requested_by")),
    };
}
