/*
 * Stores and reads workflow execution records in the workflow_executions table, opening a new
 * connection and command for each call and disposing both when the call ends. CreateAsync inserts
 * a row with its finish, error and log fields empty. UpdateAsync later sets status, current node,
 * finish time and error, and AppendLogAsync adds text to the stored log tail. Every read goes
 * through Map, which turns NULL columns into null or defaults and parses timestamps that were
 * stored as round-trip strings.
 */
using TalvaTor.Backend.Infrastructure.Database;
using TalvaTor.Shared.Models;

namespace TalvaTor.Backend.Services.Workflows;

public class WorkflowExecutionRepository : IWorkflowExecutionRepository
{
    /// <summary>
    /// Supplies an opened connection for each operation; no connection is kept between calls.
    /// </summary>
    private readonly IDbConnectionFactory _db;

    public WorkflowExecutionRepository(IDbConnectionFactory db) => _db = db;

    // ------------------------------------------------------------------
    // Create
    // ------------------------------------------------------------------

    public async Task<WorkflowExecution> CreateAsync(WorkflowExecution exec)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();

        // finished_at, error_message and log_tail are written as literal NULL, so a new row starts
        // without them whatever values exec carries.
        cmd.CommandText = """
            INSERT INTO workflow_executions
                (id, workspace_id, workflow_id, workflow_name, status, current_node_id,
                 content_json, asset_environment, started_at, finished_at, error_message, log_tail)
            VALUES
                (@id, @wid, @wfid, @wfname, @status, @nodeId,
                 @content, @assetEnv, @start, NULL, NULL, NULL)
            """;

        cmd.AddParam("@id",       exec.Id);
        cmd.AddParam("@wid",      exec.WorkspaceId);
        cmd.AddParam("@wfid",     exec.WorkflowId);
        cmd.AddParam("@wfname",   exec.WorkflowName);
        cmd.AddParam("@status",   exec.Status);
        // The cast to object? lets ?? mix a string with DBNull.Value, so a null node id is stored
        // as SQL NULL.
        cmd.AddParam("@nodeId",   (object?)exec.CurrentNodeId ?? DBNull.Value);
        cmd.AddParam("@content",  exec.ContentJson);
        cmd.AddParam("@assetEnv", exec.AssetEnvironment);
        // The "O" round-trip format keeps full precision and is what Map parses back with
        // DateTime.Parse.
        cmd.AddParam("@start",    exec.StartedAt.ToString("O"));

        await cmd.ExecuteNonQueryAsync();
        // Returns the same instance it was given; nothing is read back from the database.
        return exec;
    }

    // ------------------------------------------------------------------
    // Get by id
    // ------------------------------------------------------------------

    public async Task<WorkflowExecution?> GetByIdAsync(string id)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd  = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM workflow_executions WHERE id = @id";
        cmd.AddParam("@id", id);

        await using var r = await cmd.ExecuteReaderAsync();
        // Only the first matching row is mapped, and null is returned when no row has this id.
        return await r.ReadAsync() ? Map(r) : null;
    }

    // ------------------------------------------------------------------
    // Update (status + finish)
    // ------------------------------------------------------------------

    public async Task UpdateAsync(WorkflowExecution exec)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd  = conn.CreateCommand();

        // Only these four columns change; content, names, workspace and log tail keep their stored
        // values, and an unknown id updates nothing without raising an error.
        cmd.CommandText = """
            UPDATE workflow_executions SET
                status          = @status,
                current_node_id = @nodeId,
                finished_at     = @finish,
                error_message   = @error
            WHERE id = @id
            """;

        cmd.AddParam("@status", exec.Status);
        cmd.AddParam("@nodeId", (object?)exec.CurrentNodeId ?? DBNull.Value);
        // A null FinishedAt gives a null string, which becomes DBNull and clears any finish time
        // already stored.
        cmd.AddParam("@finish", (object?)exec.FinishedAt?.ToString("O") ?? DBNull.Value);
        cmd.AddParam("@error",  (object?)exec.ErrorMessage  ?? DBNull.Value);
        cmd.AddParam("@id",     exec.Id);

        await cmd.ExecuteNonQueryAsync();
    }

    // ------------------------------------------------------------------
    // Get recent for a workspace
    // ------------------------------------------------------------------

    public async Task<List<WorkflowExecution>> GetRecentAsync(string workspaceId, int limit = 50)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd  = conn.CreateCommand();

        cmd.CommandText = """
            SELECT * FROM workflow_executions
            WHERE workspace_id = @wid
            ORDER BY started_at DESC
            LIMIT @limit
            """;
        cmd.AddParam("@wid",   workspaceId);
        // Rows come back newest first, at most limit of them (50 by default).
        cmd.AddParam("@limit", limit);

        var list = new List<WorkflowExecution>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) list.Add(Map(r));
        return list;
    }

    // ------------------------------------------------------------------
    // Append log line (atomic via string concat in a single UPDATE)
    // ------------------------------------------------------------------

    public async Task AppendLogAsync(string id, string text)
    {
        // Null or empty text returns before a connection is opened.
        if (string.IsNullOrEmpty(text)) return;

        await using var conn = await _db.OpenAsync();
        await using var cmd  = conn.CreateCommand();

        // COALESCE is needed because the tail starts as NULL after CreateAsync, and NULL || text
        // would stay NULL.
        cmd.CommandText = """
            UPDATE workflow_executions SET
                log_tail = COALESCE(log_tail, '') || @text
            WHERE id = @id
            """;
        cmd.AddParam("@text", text);
        cmd.AddParam("@id",   id);

        await cmd.ExecuteNonQueryAsync();
    }

    // ------------------------------------------------------------------
    // Row mapper
    // ------------------------------------------------------------------

    private static WorkflowExecution Map(System.Data.Common.DbDataReader r)
    {
        // GetOrdinal throws if a column is absent, so these columns must exist in the row; a NULL
        // workspace_id becomes "".
        var exec = new WorkflowExecution
        {
            Id              = r.GetString(r.GetOrdinal("id")),
            WorkspaceId     = N(r, "workspace_id") ?? "",
            WorkflowId      = r.GetString(r.GetOrdinal("workflow_id")),
            WorkflowName    = r.GetString(r.GetOrdinal("workflow_name")),
            Status          = r.GetString(r.GetOrdinal("status")),
            StartedAt       = DateTime.Parse(r.GetString(r.GetOrdinal("started_at"))),
            FinishedAt      = r.IsDBNull(r.GetOrdinal("finished_at"))
                                ? null : DateTime.Parse(r.GetString(r.GetOrdinal("finished_at"))),
            ErrorMessage    = N(r, "error_message"),
            LogTail         = N(r, "log_tail"),
        };

        // These columns are checked first so that rows without them still map, keeping the model's
        // own defaults. When a column is present but NULL, content becomes "{}" and the
        // environment becomes "Dev".
        if (HasCol(r, "current_node_id"))   exec.CurrentNodeId    = N(r, "current_node_id");
        if (HasCol(r, "content_json"))      exec.ContentJson      = N(r, "content_json") ?? "{}";
        if (HasCol(r, "asset_environment")) exec.AssetEnvironment = N(r, "asset_environment") ?? "Dev";

        return exec;
    }

    private static bool HasCol(System.Data.Common.DbDataReader r, string name)
    {
        // Does a case-insensitive linear scan of the field names; it runs once for each optional
        // column of each row.
        for (var i = 0; i < r.FieldCount; i++)
            if (r.GetName(i).Equals(name, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private static string? N(System.Data.Common.DbDataReader r, string col)
    {
        // Returns null for a NULL column, where calling GetString directly would throw.
        var ord = r.GetOrdinal(col);
        return r.IsDBNull(ord) ? null : r.GetString(ord);
    }
}
