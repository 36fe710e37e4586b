/*
 * Records actions taken in a workspace to the `audit_log` table and reads them back with optional
 * filters and paging. `LogAsync` writes one row per call and swallows any failure. `ListAsync` and
 * `CountAsync` share `WhereClause`, which builds the SQL conditions, and `BindFilter`, which binds
 * the matching parameters. Because they share both, the count always describes the same row set
 * that the listing pages through.
 */
using System.Data;
using System.Data.Common;
using TalvaTor.Backend.Infrastructure.Database;

namespace TalvaTor.Backend.Services.Audit;

/// <summary>
/// Read model for one audit row. The defaults give a new instance a fresh GUID id and the current
/// UTC time.
/// </summary>
public class AuditLogEntry
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string WorkspaceId { get; set; } = "";
    public string UserEmail { get; set; } = "";
    public string Action { get; set; } = "";
    public string EntityType { get; set; } = "";
    public string EntityId { get; set; } = "";
    public string EntityName { get; set; } = "";
    public string? Details { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Each field left null, or for text fields left blank, adds no condition to the query.
/// </summary>
public record AuditLogFilter(
    string? EntityType = null,
    string? Action = null,
    string? UserEmail = null,
    string? EntityName = null,
    DateTime? FromDate = null,
    DateTime? ToDate = null);

public class AuditLogService
{
    private readonly IDbConnectionFactory _db;

    public AuditLogService(IDbConnectionFactory db) { _db = db; }

    public async Task LogAsync(string workspaceId, string userEmail,
        string action, string entityType, string entityId, string entityName,
        string? details = null)
    {
        // Any exception, whether from opening the connection or running the insert, is caught, so
        // the caller gets no signal when a row was not written.
        try
        {
            await using var conn = await _db.OpenAsync();
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
INSERT INTO audit_log (id, workspace_id, user_email, action, entity_type, entity_id, entity_name, details, created_at)
VALUES (@id, @wid, @email, @action, @etype, @eid, @ename, @details, @cat)";
            // A new id is generated on every call, so repeated calls with identical arguments
            // create separate rows.
            cmd.AddParam("@id", Guid.NewGuid().ToString());
            cmd.AddParam("@wid", workspaceId);
            cmd.AddParam("@email", userEmail);
            cmd.AddParam("@action", action);
            cmd.AddParam("@etype", entityType);
            cmd.AddParam("@eid", entityId);
            cmd.AddParam("@ename", entityName);
            // A null `details` value is bound as `DBNull` so the column is stored as SQL NULL.
            cmd.AddParam("@details", details ?? (object)DBNull.Value);
            cmd.AddParam("@cat", DateTime.UtcNow.ToString("O"));
            await cmd.ExecuteNonQueryAsync();
        }
        catch { /* Audit should never break primary operations */ }
    }

    public async Task<List<AuditLogEntry>> ListAsync(string workspaceId,
        AuditLogFilter? filter = null, int limit = 50, int offset = 0)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        // Newest rows come first. LIMIT and OFFSET page through the result, so offset 100 with
        // limit 50 returns rows 101 to 150.
        cmd.CommandText = @"
SELECT id, workspace_id, user_email, action, entity_type, entity_id, entity_name, details, created_at
FROM audit_log
WHERE " + WhereClause(filter) + @"
ORDER BY created_at DESC
LIMIT @limit OFFSET @offset";
        // `@wid` is always bound because `WhereClause` always includes the workspace condition.
        cmd.AddParam("@wid", workspaceId);
        // Binds only the parameters that `WhereClause` referenced for this filter.
        BindFilter(cmd, filter);
        cmd.AddParam("@limit", limit);
        cmd.AddParam("@offset", offset);

        var list = new List<AuditLogEntry>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            var detOrd = r.GetOrdinal("details");
            list.Add(new AuditLogEntry
            {
                Id          = r.GetString(r.GetOrdinal("id")),
                WorkspaceId = r.GetString(r.GetOrdinal("workspace_id")),
                UserEmail   = r.GetString(r.GetOrdinal("user_email")),
                Action      = r.GetString(r.GetOrdinal("action")),
                EntityType  = r.GetString(r.GetOrdinal("entity_type")),
                EntityId    = r.GetString(r.GetOrdinal("entity_id")),
                EntityName  = r.GetString(r.GetOrdinal("entity_name")),
                Details     = r.IsDBNull(detOrd) ? null : r.GetString(detOrd),
                CreatedAt   = DateTime.Parse(r.GetString(r.GetOrdinal("created_at"))),
            });
        }
        return list;
    }

    public async Task<int> CountAsync(string workspaceId, AuditLogFilter? filter = null)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        // Uses the same WHERE text without ordering or paging, so the total matches the full
        // filtered set behind `ListAsync`.
        cmd.CommandText = "SELECT COUNT(*) FROM audit_log WHERE " + WhereClause(filter);
        cmd.AddParam("@wid", workspaceId);
        BindFilter(cmd, filter);
        var val = await cmd.ExecuteScalarAsync();
        // A null or `DBNull` scalar is treated as zero rows.
        return val is null or DBNull ? 0 : Convert.ToInt32(val);
    }

    /// <summary>
    /// Each condition here must stay in step with `BindFilter`. A clause added without its
    /// parameter, or a parameter added without its clause, makes the query fail or ignore that
    /// filter.
    /// </summary>
    private static string WhereClause(AuditLogFilter? filter)
    {
        var clauses = new List<string> { "workspace_id = @wid" };
        if (!string.IsNullOrWhiteSpace(filter?.EntityType)) clauses.Add("entity_type = @etype");
        if (!string.IsNullOrWhiteSpace(filter?.Action))     clauses.Add("action = @action");
        // Email and entity name use LIKE, so they match substrings rather than whole values.
        if (!string.IsNullOrWhiteSpace(filter?.UserEmail))  clauses.Add("user_email LIKE @email");
        if (!string.IsNullOrWhiteSpace(filter?.EntityName)) clauses.Add("entity_name LIKE @ename");
        if (filter?.FromDate.HasValue == true)  clauses.Add("created_at >= @from");
        if (filter?.ToDate.HasValue == true)    clauses.Add("created_at <= @to");
        return string.Join(" AND ", clauses);
    }

    private static void BindFilter(DbCommand cmd, AuditLogFilter? filter)
    {
        if (!string.IsNullOrWhiteSpace(filter?.EntityType)) cmd.AddParam("@etype", filter.EntityType);
        if (!string.IsNullOrWhiteSpace(filter?.Action))     cmd.AddParam("@action", filter.Action);
        // Wraps the term in wildcards, so "ann" becomes "%ann%" and matches any email containing
        // it.
        if (!string.IsNullOrWhiteSpace(filter?.UserEmail))  cmd.AddParam("@email", $"%{filter.UserEmail}%");
        if (!string.IsNullOrWhiteSpace(filter?.EntityName)) cmd.AddParam("@ename", $"%{filter.EntityName}%");
        // Dates are bound as "O" text, so the range checks compare text against the stored
        // created_at strings.
        if (filter?.FromDate.HasValue == true) cmd.AddParam("@from", filter.FromDate.Value.ToString("O"));
        if (filter?.ToDate.HasValue == true)   cmd.AddParam("@to", filter.ToDate.Value.ToString("O"));
    }
}
