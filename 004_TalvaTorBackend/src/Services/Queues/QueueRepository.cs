/*
 * Stores bot queues and their ordered items in SQL tables, keyed by workspace, and records
 * requests to run a queue in a pending-executions table. The read methods first load the queue
 * rows. They then fill each queue's items through LoadItemsAsync on the same open connection, and
 * MapQueue and MapItem turn each row into a model. SaveAsync upserts the queue and replaces its
 * whole item list in one transaction, renumbering items by their position in the list. DeleteAsync
 * sets a removed flag when execution history exists and deletes the rows otherwise; both read
 * methods skip removed queues.
 */
using TalvaTor.Backend.Infrastructure.Database;
using TalvaTor.Shared.Models;
using System.Data.Common;

namespace TalvaTor.Backend.Services.Queues;

public class QueueRepository : IQueueRepository
{
    /// <summary>
    /// Each method opens its own connection from this factory and disposes it before returning.
    /// </summary>
    private readonly IDbConnectionFactory _db;

    public QueueRepository(IDbConnectionFactory db)
    {
        _db = db;
    }

    // ── GetAllAsync ───────────────────────────────────────────────────────────

    public async Task<List<BotQueue>> GetAllAsync(string workspaceId)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd  = conn.CreateCommand();
        // Returns the newest queues first, leaving out any queue whose removed flag is set.
        cmd.CommandText = "SELECT * FROM queues WHERE workspace_id = @wid AND removed = 0 ORDER BY created_at DESC";
        cmd.AddParam("@wid", workspaceId);

        var queues = new List<BotQueue>();
        // The reader is disposed when this block ends, so no reader is open on the connection when
        // LoadItemsAsync runs its own command on it.
        await using (var r = await cmd.ExecuteReaderAsync())
            while (await r.ReadAsync())
                queues.Add(MapQueue(r, workspaceId));

        // Load items for each queue (still using the same open connection)
        foreach (var q in queues)
            q.Items = await LoadItemsAsync(conn, q.Id);

        // Runs one item query per queue, so a workspace with 3 queues costs 4 queries in total.
        return queues;
    }

    // ── GetByIdAsync ──────────────────────────────────────────────────────────

    public async Task<BotQueue?> GetByIdAsync(string id, string workspaceId)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd  = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM queues WHERE id = @id AND workspace_id = @wid AND removed = 0";
        cmd.AddParam("@id",  id);
        cmd.AddParam("@wid", workspaceId);

        await using var r = await cmd.ExecuteReaderAsync();
        // Returns null when the id is missing, belongs to another workspace or is marked removed.
        if (!await r.ReadAsync()) return null;

        var q = MapQueue(r, workspaceId);
        // Closes the reader explicitly so the connection can run the item query, because the using
        // declaration would only dispose it when the method ends.
        await r.CloseAsync();
        q.Items = await LoadItemsAsync(conn, q.Id);
        return q;
    }

    // ── SaveAsync ─────────────────────────────────────────────────────────────

    public async Task<BotQueue> SaveAsync(BotQueue queue)
    {
        // UpdatedAt is set on every save. CreatedAt is set only when it still holds
        // default(DateTime), and the conflict branch below never updates created_at for a row that
        // already exists.
        queue.UpdatedAt = DateTime.UtcNow;
        if (queue.CreatedAt == default) queue.CreatedAt = DateTime.UtcNow;

        await using var conn = await _db.OpenAsync();
        await using var tx   = await conn.BeginTransactionAsync();

        // Upsert queue
        await using var upsert = conn.CreateCommand();
        upsert.Transaction = tx;
        // The WHERE on the conflict branch lets only a row from the same workspace be updated.
        // When the id already exists under another workspace, nothing changes and the affected
        // count is 0.
        upsert.CommandText = """
            INSERT INTO queues (id, workspace_id, name, description, is_enabled, asset_environment, created_at, updated_at)
            VALUES (@id, @wid, @name, @desc, @enabled, @assetEnv, @cat, @uat)
            ON CONFLICT(id) DO UPDATE SET
                name              = excluded.name,
                description       = excluded.description,
                is_enabled        = excluded.is_enabled,
                asset_environment = excluded.asset_environment,
                updated_at        = excluded.updated_at
            WHERE queues.workspace_id = excluded.workspace_id
            """;
        upsert.AddParam("@id",       queue.Id);
        upsert.AddParam("@wid",      queue.WorkspaceId);
        upsert.AddParam("@name",     queue.Name);
        upsert.AddParam("@desc",     (object?)queue.Description ?? DBNull.Value);
        upsert.AddParam("@enabled",  queue.IsEnabled ? 1 : 0);
        upsert.AddParam("@assetEnv", queue.AssetEnvironment.ToString());
        upsert.AddParam("@cat",      queue.CreatedAt.ToString("O"));
        upsert.AddParam("@uat",      queue.UpdatedAt.ToString("O"));
        // A count of 0 returns before the items are touched and without committing, so disposing
        // the transaction rolls it back. The returned object still carries the new timestamps even
        // though they were not stored.
        if (await upsert.ExecuteNonQueryAsync() == 0) return queue;

        // Replace items
        await using var del = conn.CreateCommand();
        del.Transaction = tx;
        // Items are replaced wholesale: every existing row is deleted and the current list is
        // inserted again, reusing each item's own Id.
        del.CommandText = "DELETE FROM queue_items WHERE queue_id = @qid";
        del.AddParam("@qid", queue.Id);
        await del.ExecuteNonQueryAsync();

        for (var i = 0; i < queue.Items.Count; i++)
        {
            var item = queue.Items[i];
            // Order is rewritten from the list position, starting at 1, so items [A, B, C] are
            // stored as 1, 2, 3 whatever Order values they had before. QueueId is forced to this
            // queue.
            item.Order   = i + 1;
            item.QueueId = queue.Id;

            await using var ins = conn.CreateCommand();
            ins.Transaction = tx;
            ins.CommandText = """
                INSERT INTO queue_items
                    (id, queue_id, item_type, bot_id, bot_name, bot_file_path,
                     workflow_id, workflow_name, runner_id, runner_group_id, runner_name,
                     item_order, retry_count, on_failure, delay_after_seconds, created_at)
                VALUES
                    (@id, @qid, @itype, @bid, @bname, @bpath,
                     @wfid, @wfname, @rid, @rgid, @rname,
                     @order, @retry, @onfail, @delay, @cat)
                """;
            ins.AddParam("@id",     item.Id);
            ins.AddParam("@qid",    item.QueueId);
            ins.AddParam("@itype",  item.ItemType.ToString());
            ins.AddParam("@bid",    item.BotId);
            ins.AddParam("@bname",  item.BotName);
            ins.AddParam("@bpath",  item.BotFilePath);
            ins.AddParam("@wfid",   item.WorkflowId);
            ins.AddParam("@wfname", item.WorkflowName);
            ins.AddParam("@rid",    item.RunnerId);
            ins.AddParam("@rgid",   (object?)item.RunnerGroupId ?? DBNull.Value);
            ins.AddParam("@rname",  item.RunnerName);
            ins.AddParam("@order",  item.Order);
            ins.AddParam("@retry",  item.RetryCount);
            ins.AddParam("@onfail", item.OnFailure.ToString());
            ins.AddParam("@delay",  item.DelayAfterSeconds);
            // Because the items are re-inserted, every item's created_at is reset to the time of
            // the latest save.
            ins.AddParam("@cat",    DateTime.UtcNow.ToString("O"));
            await ins.ExecuteNonQueryAsync();
        }

        // Nothing is persisted until this commit, so an exception in any earlier step leaves the
        // stored queue and its items unchanged.
        await tx.CommitAsync();
        return queue;
    }

    // ── DeleteAsync ───────────────────────────────────────────────────────────

    public async Task DeleteAsync(string id, string workspaceId)
    {
        await using var conn = await _db.OpenAsync();
        await using var countCmd = conn.CreateCommand();
        // Counts executions by queue id alone, without filtering by workspace.
        countCmd.CommandText = "SELECT COUNT(*) FROM queue_executions WHERE queue_id = @id";
        countCmd.AddParam("@id", id);
        // Convert.ToInt64 accepts whatever numeric type the provider returns for COUNT.
        var hasHistory = Convert.ToInt64(await countCmd.ExecuteScalarAsync()) > 0;

        // With history, the row and its items stay in place so past executions still point to
        // them. Setting removed = 1 only hides the queue from GetAllAsync and GetByIdAsync.
        if (hasHistory)
        {
            await using var soft = conn.CreateCommand();
            soft.CommandText = "UPDATE queues SET removed = 1 WHERE id = @id AND workspace_id = @wid";
            soft.AddParam("@id",  id);
            soft.AddParam("@wid", workspaceId);
            await soft.ExecuteNonQueryAsync();
        }
        else
        {
            await using var hard = conn.CreateCommand();
            hard.CommandText = "DELETE FROM queues WHERE id = @id AND workspace_id = @wid";
            hard.AddParam("@id",  id);
            hard.AddParam("@wid", workspaceId);
            // If no row matched because the id is missing or in another workspace, the method
            // stops before deleting any items. The two deletes run without a transaction.
            if (await hard.ExecuteNonQueryAsync() == 0) return;

            await using var delItems = conn.CreateCommand();
            delItems.CommandText = "DELETE FROM queue_items WHERE queue_id = @id";
            delItems.AddParam("@id", id);
            await delItems.ExecuteNonQueryAsync();
        }
    }

    // ── SetEnabledAsync ───────────────────────────────────────────────────────

    public async Task SetEnabledAsync(string id, bool enabled)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd  = conn.CreateCommand();
        // Matches by id alone, without checking the workspace or the removed flag. An unknown id
        // updates nothing and raises no error.
        cmd.CommandText = "UPDATE queues SET is_enabled = @en, updated_at = @uat WHERE id = @id";
        cmd.AddParam("@en",  enabled ? 1 : 0);
        cmd.AddParam("@uat", DateTime.UtcNow.ToString("O"));
        cmd.AddParam("@id",  id);
        await cmd.ExecuteNonQueryAsync();
    }

    // ── EnqueueRunAsync ───────────────────────────────────────────────────────

    public async Task EnqueueRunAsync(string queueId, string queueName, string workspaceId, string? requestedBy = null)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd  = conn.CreateCommand();
        // Each call inserts a new row with a fresh GUID, a fixed target type 'Queue' and priority
        // 0, so calling it twice enqueues two runs.
        cmd.CommandText = """
            INSERT INTO pending_executions
                (id, workspace_id, target_type, target_id, target_name, priority, enqueued_at, requested_by)
            VALUES
                (@id, @wid, 'Queue', @qid, @qname, 0, @enq, @by)
            """;
        cmd.AddParam("@id",    Guid.NewGuid().ToString());
        cmd.AddParam("@wid",   workspaceId);
        cmd.AddParam("@qid",   queueId);
        cmd.AddParam("@qname", queueName);
        cmd.AddParam("@enq",   DateTime.UtcNow.ToString("O"));
        cmd.AddParam("@by",    (object?)requestedBy ?? DBNull.Value);
        await cmd.ExecuteNonQueryAsync();
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private static async Task<List<QueueItem>> LoadItemsAsync(DbConnection conn, string queueId)
    {
        // Uses the caller's connection and neither opens nor disposes it. Items come back in
        // ascending item_order.
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM queue_items WHERE queue_id = @qid ORDER BY item_order ASC";
        cmd.AddParam("@qid", queueId);

        var items = new List<QueueItem>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) items.Add(MapItem(r));
        return items;
    }

    /// <summary>
    /// WorkspaceId is taken from the argument rather than the row, and both callers filter on that
    /// same value. A null or unrecognised asset_environment falls back to Prod.
    /// </summary>
    private static BotQueue MapQueue(DbDataReader r, string workspaceId) => new()
    {
        Id               = r.GetString(r.GetOrdinal("id")),
        WorkspaceId      = workspaceId,
        Name             = r.GetString(r.GetOrdinal("name")),
        Description      = r.IsDBNull(r.GetOrdinal("description")) ? null : r.GetString(r.GetOrdinal("description")),
        IsEnabled        = r.GetInt32(r.GetOrdinal("is_enabled")) == 1,
        AssetEnvironment = Enum.TryParse<AssetEnvironment>(N(r, "asset_environment"), out var ae) ? ae : AssetEnvironment.Prod,
        CreatedAt        = DateTime.Parse(r.GetString(r.GetOrdinal("created_at"))),
        UpdatedAt        = DateTime.Parse(r.GetString(r.GetOrdinal("updated_at"))),
    };

    /// <summary>
    /// Null text columns become empty strings, except RunnerGroupId, which stays null. An
    /// unrecognised item_type maps to Workflow and an unrecognised on_failure maps to StopQueue.
    /// </summary>
    private static QueueItem MapItem(DbDataReader r) => new()
    {
        Id                = r.GetString(r.GetOrdinal("id")),
        QueueId           = r.GetString(r.GetOrdinal("queue_id")),
        ItemType          = Enum.TryParse<QueueItemType>(N(r, "item_type"), out var it) ? it : QueueItemType.Workflow,
        BotId             = N(r, "bot_id")          ?? "",
        BotName           = N(r, "bot_name")        ?? "",
        BotFilePath       = N(r, "bot_file_path")   ?? "",
        WorkflowId        = N(r, "workflow_id")     ?? "",
        WorkflowName      = N(r, "workflow_name")   ?? "",
        RunnerId          = N(r, "runner_id")       ?? "",
        RunnerGroupId     = N(r, "runner_group_id"),
        RunnerName        = N(r, "runner_name")     ?? "",
        Order             = r.GetInt32(r.GetOrdinal("item_order")),
        RetryCount        = r.GetInt32(r.GetOrdinal("retry_count")),
        OnFailure         = Enum.TryParse<QueueOnFailure>(r.GetString(r.GetOrdinal("on_failure")), out var of) ? of : QueueOnFailure.StopQueue,
        DelayAfterSeconds = r.GetInt32(r.GetOrdinal("delay_after_seconds")),
    };

    /// <summary>
    /// Returns null for a SQL NULL and the column's string value otherwise.
    /// </summary>
    private static string? N(DbDataReader r, string col)
    {
        var ord = r.GetOrdinal(col);
        return r.IsDBNull(ord) ? null : r.GetString(ord);
    }
}
