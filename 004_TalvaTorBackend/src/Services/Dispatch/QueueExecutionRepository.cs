/*
 * Stores and reads queue execution rows in the queue_executions table. CreateAsync inserts a run
 * with zeroed counters. UpdateAsync overwrites the mutable columns with absolute values, while
 * IncrementStatsAsync adds deltas inside the UPDATE so concurrent increments are not lost. The
 * read methods share Map, which tolerates databases lacking the newer columns by checking for them
 * before reading. Timestamps are written as round-trip "O" strings and parsed back with
 * DateTime.Parse.
 */
using System.Diagnostics.CodeAnalysis;
using System.Data.Common;
using TalvaTor.Backend.Infrastructure.Database;
using TalvaTor.Shared.Models;

namespace TalvaTor.Backend.Services.Dispatch;

public class QueueExecutionRepository : IQueueExecutionRepository
{
    private readonly IDbConnectionFactory _db;

    public QueueExecutionRepository(IDbConnectionFactory db)
    {
        _db = db;
    }

    public async Task<QueueExecution> CreateAsync(QueueExecution exec)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        // completed_items, failed_items, skipped_items and pending_async_jobs are inserted as
        // literal 0, whatever the passed object holds. The object is returned as passed, so its
        // counter properties are not reset to match.
        cmd.CommandText = @"INSERT INTO queue_executions
    (id, workspace_id, queue_id, queue_name, status, started_at, total_items,
     completed_items, failed_items, skipped_items, triggered_by, next_item_order, current_attempt,
     pending_async_jobs, workflow_execution_id, workflow_node_id)
VALUES
    (@id, @wid, @qid, @qname, @status, @start, @total, 0, 0, 0, @by, @next, @attempt,
     0, @wexec, @wnode)";
        cmd.AddParam("@id", exec.Id);
        cmd.AddParam("@wid", exec.WorkspaceId);
        cmd.AddParam("@qid", exec.QueueId);
        cmd.AddParam("@qname", exec.QueueName);
        cmd.AddParam("@status", exec.Status);
        // The round-trip "O" format keeps the full precision and kind of the DateTime in the
        // stored text.
        cmd.AddParam("@start", exec.StartedAt.ToString("O"));
        cmd.AddParam("@total", exec.TotalItems);
        // Null optional values are sent as DBNull.Value so the column is stored as SQL NULL.
        cmd.AddParam("@by", (object?)exec.TriggeredBy ?? DBNull.Value);
        cmd.AddParam("@next", exec.NextItemOrder);
        cmd.AddParam("@attempt", exec.CurrentAttempt);
        cmd.AddParam("@wexec", (object?)exec.WorkflowExecutionId ?? DBNull.Value);
        cmd.AddParam("@wnode", (object?)exec.WorkflowNodeId ?? DBNull.Value);
        await cmd.ExecuteNonQueryAsync();
        return exec;
    }

    public async Task<QueueExecution?> GetByIdAsync(string id)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM queue_executions WHERE id = @id";
        cmd.AddParam("@id", id);
        await using var r = await cmd.ExecuteReaderAsync();
        // A missing id gives null instead of throwing.
        return await r.ReadAsync() ? Map(r) : null;
    }

    public async Task<List<QueueExecution>> GetRecentAsync(string workspaceId, int limit = 100)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT * FROM queue_executions
WHERE workspace_id = @wid
ORDER BY started_at DESC
LIMIT @limit";
        cmd.AddParam("@wid", workspaceId);
        cmd.AddParam("@limit", limit);
        var list = new List<QueueExecution>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) list.Add(Map(r));
        return list;
    }

    public async Task UpdateAsync(QueueExecution exec)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        // Every listed column is replaced with the object's current value, so a concurrent
        // IncrementStatsAsync that ran between reading and writing this object is overwritten.
        // total_items, started_at, triggered_by and the workflow columns are left unchanged.
        cmd.CommandText = @"UPDATE queue_executions SET
    status = @status, finished_at = @finish,
    completed_items = @done, failed_items = @fail, skipped_items = @skip,
    next_item_order = @next, current_attempt = @attempt, pending_async_jobs = @pending
WHERE id = @id";
        cmd.AddParam("@status", exec.Status);
        // A null FinishedAt clears finished_at back to NULL.
        cmd.AddParam("@finish", exec.FinishedAt?.ToString("O") ?? (object)DBNull.Value);
        cmd.AddParam("@done", exec.CompletedItems);
        cmd.AddParam("@fail", exec.FailedItems);
        cmd.AddParam("@skip", exec.SkippedItems);
        cmd.AddParam("@next", exec.NextItemOrder);
        cmd.AddParam("@attempt", exec.CurrentAttempt);
        cmd.AddParam("@pending", exec.PendingAsyncJobs);
        cmd.AddParam("@id", exec.Id);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task IncrementStatsAsync(string execId, int completedDelta, int failedDelta, int pendingAsyncDelta)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        // Deltas are applied inside the database. For example, completed_items 3 with
        // completedDelta 1 becomes 4, and a negative delta subtracts. skipped_items is not
        // touched, and an unknown id updates nothing without error.
        cmd.CommandText = @"UPDATE queue_executions SET
    completed_items = completed_items + @done,
    failed_items = failed_items + @fail,
    pending_async_jobs = pending_async_jobs + @pending
WHERE id = @id";
        cmd.AddParam("@done", completedDelta);
        cmd.AddParam("@fail", failedDelta);
        cmd.AddParam("@pending", pendingAsyncDelta);
        cmd.AddParam("@id", execId);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Localiza o QueueRun da coordenadora de um Group (workflow_execution_id)
    /// que NÃO está terminal. Usado pelo AutoCompletionTimer.
    /// </summary>
    public async Task<QueueExecution?> GetActiveByWorkflowExecutionAsync(string workflowExecutionId)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        // Only Running or Paused rows qualify. If several match, the one with the latest
        // started_at is returned.
        cmd.CommandText = @"SELECT * FROM queue_executions
WHERE workflow_execution_id = @wexec AND status IN ('Running', 'Paused')
ORDER BY started_at DESC
LIMIT 1";
        cmd.AddParam("@wexec", workflowExecutionId);
        await using var r = await cmd.ExecuteReaderAsync();
        return await r.ReadAsync() ? Map(r) : null;
    }

    /// <summary>
    /// Required columns are read directly. The five newer columns are read only when HasColumn
    /// finds them, otherwise the object keeps its default values. A NULL workspace_id or queue_name
    /// becomes "" rather than null.
    /// </summary>
    private static QueueExecution Map(DbDataReader r)
    {
        var e = new QueueExecution
        {
            Id = r.GetString(r.GetOrdinal("id")),
            WorkspaceId = N(r, "workspace_id") ?? "",
            QueueId = r.GetString(r.GetOrdinal("queue_id")),
            QueueName = N(r, "queue_name") ?? "",
            Status = r.GetString(r.GetOrdinal("status")),
            StartedAt = DateTime.Parse(r.GetString(r.GetOrdinal("started_at"))),
            FinishedAt = r.IsDBNull(r.GetOrdinal("finished_at")) ? null : DateTime.Parse(r.GetString(r.GetOrdinal("finished_at"))),
            TotalItems = r.GetInt32(r.GetOrdinal("total_items")),
            CompletedItems = r.GetInt32(r.GetOrdinal("completed_items")),
            FailedItems = r.GetInt32(r.GetOrdinal("failed_items")),
            SkippedItems = r.GetInt32(r.GetOrdinal("skipped_items")),
            TriggeredBy = r.IsDBNull(r.GetOrdinal("triggered_by")) ? null : r.GetString(r.GetOrdinal("triggered_by")),
        };
        if (HasColumn(r, "next_item_order")) e.NextItemOrder = r.GetInt32(r.GetOrdinal("next_item_order"));
        if (HasColumn(r, "current_attempt")) e.CurrentAttempt = r.GetInt32(r.GetOrdinal("current_attempt"));
        if (HasColumn(r, "pending_async_jobs")) e.PendingAsyncJobs = r.GetInt32(r.GetOrdinal("pending_async_jobs"));
        if (HasColumn(r, "workflow_execution_id")) e.WorkflowExecutionId = N(r, "workflow_execution_id");
        if (HasColumn(r, "workflow_node_id")) e.WorkflowNodeId = N(r, "workflow_node_id");
        return e;
    }

    // Compat com DBs antigos que ainda não receberam esta coluna.
    private static bool HasColumn(DbDataReader r, string name)
    {
        // The name comparison ignores case, and the scan is linear over all result columns on
        // every call.
        for (int i = 0; i < r.FieldCount; i++)
            if (r.GetName(i).Equals(name, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
    /// <summary>
    /// Returns null for SQL NULL. GetOrdinal throws when the column is absent, so optional columns
    /// are checked with HasColumn first.
    /// </summary>
    private static string? N(DbDataReader r, string col)
    {
        var i = r.GetOrdinal(col);
        return r.IsDBNull(i) ? null : r.GetString(i);
    }
}
