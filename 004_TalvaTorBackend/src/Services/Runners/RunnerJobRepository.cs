/*
 * Stores and reads runner job rows in the runner_jobs table, opening a fresh connection and
 * command from IDbConnectionFactory on every call. A job is inserted as Pending. A runner then
 * claims it through GetNextPendingAsync, which binds runner_id in a single UPDATE ... RETURNING.
 * Afterwards UpdateAsync records status, timing and results, while AppendLogAsync grows a
 * size-capped log tail in place. Timestamps are written as round-trip "O" strings and booleans as
 * 0/1 integers, and Map converts both back, reading optional columns only when the result set
 * contains them. The cancel methods change only rows that are still Pending or Running.
 */
using TalvaTor.Backend.Infrastructure.Database;
using TalvaTor.Shared.Models;

namespace TalvaTor.Backend.Services.Runners;

public class RunnerJobRepository : IRunnerJobRepository
{
    private readonly IDbConnectionFactory _db;
    /// <summary>
    /// Upper bound, in characters, on log_tail as maintained by AppendLogAsync; once the combined
    /// text exceeds it, the oldest characters are dropped from the front.
    /// </summary>
    private const int LiveLogTailCap = 8000;

    public RunnerJobRepository(IDbConnectionFactory db) => _db = db;

    /// <summary>
    /// Always inserts with status 'Pending', whatever job.Status holds. The same object is returned
    /// unchanged, so its Status is not rewritten by this call.
    /// </summary>
    public async Task<RunnerJob> CreateAsync(RunnerJob job)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();

        cmd.CommandText = """
            INSERT INTO runner_jobs
                (id, runner_id, runner_group_id, runner_name, target_type, target_id, target_name, payload, status, created_at,
                 queue_execution_id, queue_item_order, attempt_number,
                 workflow_execution_id, workflow_node_id, asset_environment, bot_version, payload_encrypted, is_dry_run)
            VALUES
                (@id, @rid, @rgroup, @rname, @ttype, @tid, @tname, @payload, 'Pending', @cat,
                 @qexec, @qorder, @attempt,
                 @wexec, @wnode, @assetEnv, @botVer, @penc, @dry)
            """;

        cmd.AddParam("@id", job.Id);
        // A null runner id leaves the job unpinned; together with runner_group_id it lets any
        // member of that group claim it in GetNextPendingAsync.
        cmd.AddParam("@rid", job.RunnerId ?? (object)DBNull.Value);
        cmd.AddParam("@rgroup", job.RunnerGroupId ?? (object)DBNull.Value);
        cmd.AddParam("@rname", job.RunnerName);
        cmd.AddParam("@ttype", job.TargetType);
        cmd.AddParam("@tid", job.TargetId);
        cmd.AddParam("@tname", job.TargetName);
        cmd.AddParam("@payload", job.Payload);
        // Written in round-trip "O" format so that Map can restore the exact value with
        // DateTime.Parse.
        cmd.AddParam("@cat", job.CreatedAt.ToString("O"));
        cmd.AddParam("@qexec", job.QueueExecutionId ?? (object)DBNull.Value);
        cmd.AddParam("@qorder", job.QueueItemOrder);
        cmd.AddParam("@attempt", job.AttemptNumber);
        cmd.AddParam("@wexec", job.WorkflowExecutionId ?? (object)DBNull.Value);
        cmd.AddParam("@wnode", job.WorkflowNodeId ?? (object)DBNull.Value);
        cmd.AddParam("@assetEnv", job.AssetEnvironment);
        cmd.AddParam("@botVer", job.BotVersion);
        // Flags are stored as 0/1 integers; Map turns them back into bools by comparing with 1.
        cmd.AddParam("@penc", job.PayloadEncrypted ? 1 : 0);
        cmd.AddParam("@dry", job.IsDryRun ? 1 : 0);

        await cmd.ExecuteNonQueryAsync();
        return job;
    }

    public async Task<RunnerJob?> GetByIdAsync(string id)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM runner_jobs WHERE id = @id";
        cmd.AddParam("@id", id);
        await using var r = await cmd.ExecuteReaderAsync();
        return await r.ReadAsync() ? Map(r) : null;
    }

    /// <summary>
    /// Picks the oldest Pending job that is either addressed to this runner or unassigned and aimed
    /// at a group the runner belongs to, stamps runner_id on it, and returns the updated row. The
    /// status stays Pending, so the caller must move it on with UpdateAsync. Returns null when
    /// nothing matches.
    /// </summary>
    public async Task<RunnerJob?> GetNextPendingAsync(string runnerId)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();

        // On Postgres, SKIP LOCKED makes concurrent claimers pass over a row another transaction
        // has already locked, so two runners do not grab the same job; other backends get an empty
        // clause here.
        var claimClause = _db.IsPostgres ? "FOR UPDATE SKIP LOCKED" : "";
        cmd.CommandText = $"""
            UPDATE runner_jobs
            SET runner_id = @rid
            WHERE id = (
                SELECT id FROM runner_jobs
                WHERE status = 'Pending'
                  AND (
                    runner_id = @rid
                    OR (runner_id IS NULL AND runner_group_id IN (
                        SELECT group_id FROM runner_group_members WHERE runner_id = @rid
                    ))
                  )
                ORDER BY created_at ASC
                LIMIT 1
                {claimClause}
            )
            RETURNING *
            """;
        // The single @rid binding serves all three places it appears in the statement: the SET,
        // the direct match and the group-membership subquery.
        cmd.AddParam("@rid", runnerId);
        await using var r = await cmd.ExecuteReaderAsync();
        return await r.ReadAsync() ? Map(r) : null;
    }

    /// <summary>
    /// Replaces the payload with an encrypted one, sets payload_encrypted to 1 and records the
    /// runner name. There is no status or runner_id condition, so it applies to the row whatever
    /// state it is in.
    /// </summary>
    public async Task ClaimGroupPayloadAsync(string id, string encryptedPayload, string runnerName)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            UPDATE runner_jobs SET
                payload           = @payload,
                payload_encrypted = 1,
                runner_name       = @rname
            WHERE id = @id
            """;
        cmd.AddParam("@payload", encryptedPayload);
        cmd.AddParam("@rname", runnerName);
        cmd.AddParam("@id", id);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Writes only the execution-result columns; identity, target, payload and queue/workflow
    /// columns keep their stored values. Every listed column is overwritten, and null properties
    /// become NULL. In particular, log_tail is replaced with job.LogTail, so text appended by
    /// AppendLogAsync after the job object was read is replaced too.
    /// </summary>
    public async Task UpdateAsync(RunnerJob job)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();

        cmd.CommandText = """
            UPDATE runner_jobs SET
                status             = @status,
                started_at         = @start,
                finished_at        = @finish,
                exit_code          = @exit,
                log_tail           = @log,
                reported_hash      = @rhash,
                hash_matched       = @hmatch,
                action_tally_json  = @tally,
                time_saved_seconds = @saved
            WHERE id = @id
            """;

        cmd.AddParam("@status", job.Status);
        cmd.AddParam("@start", job.StartedAt?.ToString("O") ?? (object)DBNull.Value);
        cmd.AddParam("@finish", job.FinishedAt?.ToString("O") ?? (object)DBNull.Value);
        cmd.AddParam("@exit", job.ExitCode ?? (object)DBNull.Value);
        cmd.AddParam("@log", job.LogTail ?? (object)DBNull.Value);
        cmd.AddParam("@rhash", job.ReportedHash ?? (object)DBNull.Value);
        // Tri-state mapping: null becomes NULL, true becomes 1, false becomes 0; Map reverses it.
        cmd.AddParam("@hmatch", job.HashMatched.HasValue ? (job.HashMatched.Value ? 1 : 0) : (object)DBNull.Value);
        cmd.AddParam("@tally", job.ActionTallyJson ?? (object)DBNull.Value);
        cmd.AddParam("@saved", job.TimeSavedSeconds ?? (object)DBNull.Value);
        cmd.AddParam("@id", job.Id);

        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Newest first, at most limit rows; jobs still waiting in a group with no runner_id are not
    /// returned.
    /// </summary>
    public async Task<List<RunnerJob>> GetByRunnerAsync(string runnerId, int limit = 50)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM runner_jobs WHERE runner_id = @rid ORDER BY created_at DESC LIMIT @limit";
        cmd.AddParam("@rid", runnerId);
        cmd.AddParam("@limit", limit);

        var list = new List<RunnerJob>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(Map(r));
        return list;
    }

    public async Task<List<RunnerJob>> GetRecentAsync(int limit = 100)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM runner_jobs ORDER BY created_at DESC LIMIT @limit";
        cmd.AddParam("@limit", limit);

        var list = new List<RunnerJob>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(Map(r));
        return list;
    }

    /// <summary>
    /// The workspace comes from the runner, so the inner join drops jobs whose runner_id is null or
    /// has no runner row. HashCheck jobs are always excluded. When excludeQueueItems is true,
    /// COALESCE treats a NULL and an empty queue_execution_id alike as "not part of a queue run".
    /// </summary>
    public async Task<List<RunnerJob>> GetRecentByWorkspaceAsync(string workspaceId, int limit = 100, bool excludeQueueItems = true)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = excludeQueueItems
            ? """
              SELECT j.* FROM runner_jobs j
              INNER JOIN runners r ON j.runner_id = r.id
              WHERE r.workspace_id = @wid
                AND j.target_type != 'HashCheck'
                AND COALESCE(j.queue_execution_id, '') = ''
              ORDER BY j.created_at DESC
              LIMIT @limit
              """
            : """
              SELECT j.* FROM runner_jobs j
              INNER JOIN runners r ON j.runner_id = r.id
              WHERE r.workspace_id = @wid
                AND j.target_type != 'HashCheck'
              ORDER BY j.created_at DESC
              LIMIT @limit
              """;
        cmd.AddParam("@wid", workspaceId);
        cmd.AddParam("@limit", limit);

        var list = new List<RunnerJob>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(Map(r));
        return list;
    }

    /// <summary>
    /// Returns the newest Pending or Running job of target type Bot for this bot id, or null when
    /// there is none.
    /// </summary>
    public async Task<RunnerJob?> GetActiveForBotAsync(string botId)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT * FROM runner_jobs
            WHERE target_id = @tid AND target_type = 'Bot'
              AND status IN ('Pending', 'Running')
            ORDER BY created_at DESC
            LIMIT 1
            """;
        cmd.AddParam("@tid", botId);
        await using var r = await cmd.ExecuteReaderAsync();
        return await r.ReadAsync() ? Map(r) : null;
    }

    /// <summary>
    /// Marks every Pending or Running Bot job for this target as Cancelled, stamped with the
    /// current UTC time, and returns how many rows changed (0 when none were active). Only the rows
    /// change; nothing here contacts a runner.
    /// </summary>
    public async Task<int> CancelActiveForBotAsync(string botId)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            UPDATE runner_jobs SET
                status = 'Cancelled',
                finished_at = @now
            WHERE target_id = @tid AND target_type = 'Bot'
              AND status IN ('Pending', 'Running')
            """;
        cmd.AddParam("@tid", botId);
        cmd.AddParam("@now", DateTime.UtcNow.ToString("O"));
        return await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// True only when the row exists and was still active. Finished or already cancelled jobs are
    /// left untouched, so a second call for the same id returns false.
    /// </summary>
    public async Task<bool> CancelByIdAsync(string jobId)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            UPDATE runner_jobs SET
                status = 'Cancelled',
                finished_at = @now
            WHERE id = @id AND status IN ('Pending', 'Running')
            """;
        cmd.AddParam("@id", jobId);
        cmd.AddParam("@now", DateTime.UtcNow.ToString("O"));
        var n = await cmd.ExecuteNonQueryAsync();
        return n > 0;
    }

    /// <summary>
    /// Pending and Running jobs of one queue run, in no guaranteed order since the query has no
    /// ORDER BY.
    /// </summary>
    public async Task<List<RunnerJob>> GetActiveByQueueExecutionAsync(string queueExecutionId)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM runner_jobs WHERE queue_execution_id = @id AND status IN ('Pending', 'Running')";
        cmd.AddParam("@id", queueExecutionId);

        var list = new List<RunnerJob>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(Map(r));
        return list;
    }

    /// <summary>
    /// Same as the queue variant, keyed by workflow_execution_id; the result list is unordered.
    /// </summary>
    public async Task<List<RunnerJob>> GetActiveByWorkflowExecutionAsync(string workflowExecutionId)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM runner_jobs WHERE workflow_execution_id = @id AND status IN ('Pending', 'Running')";
        cmd.AddParam("@id", workflowExecutionId);

        var list = new List<RunnerJob>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(Map(r));
        return list;
    }

    /// <summary>
    /// Sets the payload to an empty string rather than NULL; Map reads payload with GetString and
    /// no null check, so the column must stay non-null.
    /// </summary>
    public async Task ClearPayloadAsync(string id)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE runner_jobs SET payload = '' WHERE id = @id";
        cmd.AddParam("@id", id);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task AppendLogAsync(string id, string text)
    {
        // Null or empty text returns before any connection is opened.
        if (string.IsNullOrEmpty(text)) return;
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        // COALESCE treats a NULL log as empty. Example with cap 8000: 7990 stored characters plus
        // 20 new ones give 8010, which exceeds the cap, so SUBSTR starts at 8010 - 8000 + 1 = 11
        // and keeps characters 11 to 8010, exactly the last 8000. Only Running or Cancelled rows
        // accept text, so output that arrives after a cancel is still kept, while Pending or
        // otherwise finished jobs ignore appends.
        cmd.CommandText = """
            UPDATE runner_jobs SET
                log_tail = CASE
                    WHEN LENGTH(COALESCE(log_tail, '') || @text) > @cap
                    THEN SUBSTR(COALESCE(log_tail, '') || @text, LENGTH(COALESCE(log_tail, '') || @text) - @cap + 1)
                    ELSE COALESCE(log_tail, '') || @text
                END
            WHERE id = @id AND status IN ('Running', 'Cancelled')
            """;
        cmd.AddParam("@text", text);
        cmd.AddParam("@cap", LiveLogTailCap);
        cmd.AddParam("@id", id);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Core columns are read by name. A NULL runner_name becomes "". target_type, target_id,
    /// target_name, payload, status and created_at are read without null checks, so a NULL in any
    /// of them throws.
    /// </summary>
    private static RunnerJob Map(System.Data.Common.DbDataReader r)
    {
        var job = new RunnerJob
        {
            Id = r.GetString(r.GetOrdinal("id")),
            RunnerId = r.IsDBNull(r.GetOrdinal("runner_id")) ? null : r.GetString(r.GetOrdinal("runner_id")),
            RunnerName = r.IsDBNull(r.GetOrdinal("runner_name")) ? "" : r.GetString(r.GetOrdinal("runner_name")),
            TargetType = r.GetString(r.GetOrdinal("target_type")),
            TargetId = r.GetString(r.GetOrdinal("target_id")),
            TargetName = r.GetString(r.GetOrdinal("target_name")),
            Payload = r.GetString(r.GetOrdinal("payload")),
            Status = r.GetString(r.GetOrdinal("status")),
            CreatedAt = DateTime.Parse(r.GetString(r.GetOrdinal("created_at"))),
            StartedAt = r.IsDBNull(r.GetOrdinal("started_at")) ? null : DateTime.Parse(r.GetString(r.GetOrdinal("started_at"))),
            FinishedAt = r.IsDBNull(r.GetOrdinal("finished_at")) ? null : DateTime.Parse(r.GetString(r.GetOrdinal("finished_at"))),
            ExitCode = r.IsDBNull(r.GetOrdinal("exit_code")) ? null : r.GetInt32(r.GetOrdinal("exit_code")),
            LogTail = r.IsDBNull(r.GetOrdinal("log_tail")) ? null : r.GetString(r.GetOrdinal("log_tail")),
        };

        // Each optional column is read only if the result set has it; otherwise the property keeps
        // whatever the RunnerJob initializer gives it.
        if (HasColumn(r, "queue_execution_id"))
            job.QueueExecutionId = r.IsDBNull(r.GetOrdinal("queue_execution_id")) ? null : r.GetString(r.GetOrdinal("queue_execution_id"));
        if (HasColumn(r, "queue_item_order"))
            job.QueueItemOrder = r.GetInt32(r.GetOrdinal("queue_item_order"));
        if (HasColumn(r, "attempt_number"))
            job.AttemptNumber = r.GetInt32(r.GetOrdinal("attempt_number"));
        if (HasColumn(r, "workflow_execution_id"))
            job.WorkflowExecutionId = r.IsDBNull(r.GetOrdinal("workflow_execution_id")) ? null : r.GetString(r.GetOrdinal("workflow_execution_id"));
        if (HasColumn(r, "workflow_node_id"))
            job.WorkflowNodeId = r.IsDBNull(r.GetOrdinal("workflow_node_id")) ? null : r.GetString(r.GetOrdinal("workflow_node_id"));
        // A NULL asset_environment is read as "Dev", and a NULL bot_version as 0.
        if (HasColumn(r, "asset_environment"))
            job.AssetEnvironment = r.IsDBNull(r.GetOrdinal("asset_environment")) ? "Dev" : r.GetString(r.GetOrdinal("asset_environment"));
        if (HasColumn(r, "bot_version"))
            job.BotVersion = r.IsDBNull(r.GetOrdinal("bot_version")) ? 0 : r.GetInt32(r.GetOrdinal("bot_version"));
        if (HasColumn(r, "runner_group_id"))
            job.RunnerGroupId = r.IsDBNull(r.GetOrdinal("runner_group_id")) ? null : r.GetString(r.GetOrdinal("runner_group_id"));
        // A NULL payload_encrypted counts as true, so a row with no recorded flag is treated as
        // carrying an encrypted payload.
        if (HasColumn(r, "payload_encrypted"))
            job.PayloadEncrypted = r.IsDBNull(r.GetOrdinal("payload_encrypted")) || r.GetInt32(r.GetOrdinal("payload_encrypted")) == 1;
        // Like queue_item_order and attempt_number, is_dry_run is read with no null check, so a
        // NULL there makes GetInt32 throw.
        if (HasColumn(r, "is_dry_run"))
            job.IsDryRun = r.GetInt32(r.GetOrdinal("is_dry_run")) == 1;
        if (HasColumn(r, "reported_hash"))
            job.ReportedHash = r.IsDBNull(r.GetOrdinal("reported_hash")) ? null : r.GetString(r.GetOrdinal("reported_hash"));
        if (HasColumn(r, "hash_matched"))
            job.HashMatched = r.IsDBNull(r.GetOrdinal("hash_matched")) ? (bool?)null : r.GetInt32(r.GetOrdinal("hash_matched")) == 1;
        if (HasColumn(r, "action_tally_json"))
            job.ActionTallyJson = r.IsDBNull(r.GetOrdinal("action_tally_json")) ? null : r.GetString(r.GetOrdinal("action_tally_json"));
        if (HasColumn(r, "time_saved_seconds"))
            job.TimeSavedSeconds = r.IsDBNull(r.GetOrdinal("time_saved_seconds")) ? (double?)null : r.GetDouble(r.GetOrdinal("time_saved_seconds"));

        return job;
    }

    /// <summary>
    /// A linear, case-insensitive scan of the column names. Map calls it once per optional column
    /// for every row, which means up to 14 scans of FieldCount names per mapped job.
    /// </summary>
    private static bool HasColumn(System.Data.Common.DbDataReader r, string name)
    {
        for (int i = 0; i < r.FieldCount; i++)
            if (r.GetName(i).Equals(name, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }
}
