/*
 * Persists workflow definitions per workspace, storing the Content object as camelCase JSON in
 * content_json. Deletion is soft: DeleteAsync sets removed = 1 and both reads filter on removed =
 * 0, so deleted workflows disappear from GetAllAsync and GetByIdAsync while the row remains.
 * SaveAsync is an upsert by id, and Map turns a row back into a WorkflowDefinition using the same
 * JSON options.
 */
using System.Data.Common;
using System.Text.Json;
using TalvaTor.Backend.Infrastructure.Database;
using TalvaTor.Shared.Models;

namespace TalvaTor.Backend.Services.Workflows;

public class WorkflowRepository : IWorkflowRepository
{
    private readonly IDbConnectionFactory _db;

    public WorkflowRepository(IDbConnectionFactory db) => _db = db;

    /// <summary>
    /// Returns live workflows, most recently updated first, or an empty list when the workspace has
    /// none.
    /// </summary>
    public async Task<List<WorkflowDefinition>> GetAllAsync(string workspaceId)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT id, name, content_json, created_at, updated_at
            FROM workflows
            WHERE workspace_id = @wid AND removed = 0
            ORDER BY updated_at DESC
            """;
        cmd.AddParam("@wid", workspaceId);
        var list = new List<WorkflowDefinition>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) list.Add(Map(r, workspaceId));
        return list;
    }

    public async Task<WorkflowDefinition?> GetByIdAsync(string id, string workspaceId)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT id, name, content_json, created_at, updated_at
            FROM workflows
            WHERE id = @id AND workspace_id = @wid AND removed = 0
            """;
        cmd.AddParam("@id", id);
        cmd.AddParam("@wid", workspaceId);
        await using var r = await cmd.ExecuteReaderAsync();
        return await r.ReadAsync() ? Map(r, workspaceId) : null;
    }

    /// <summary>
    /// Mutates the passed workflow, setting UpdatedAt to now and CreatedAt too when it is unset,
    /// and returns that same instance.
    /// </summary>
    public async Task<WorkflowDefinition> SaveAsync(WorkflowDefinition workflow)
    {
        workflow.UpdatedAt = DateTime.UtcNow;
        if (workflow.CreatedAt == default) workflow.CreatedAt = DateTime.UtcNow;
        var contentJson = JsonSerializer.Serialize(workflow.Content, Json);

        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        // For an existing id, only name, content and updated_at change; created_at and the removed
        // flag keep their stored values. The WHERE clause limits the update to a row in the same
        // workspace, so a matching id owned by another workspace is left untouched while the
        // method still returns the workflow.
        cmd.CommandText = """
            INSERT INTO workflows (id, workspace_id, name, content_json, removed, created_at, updated_at)
            VALUES (@id, @wid, @name, @content, 0, @cat, @uat)
            ON CONFLICT(id) DO UPDATE SET
                name         = excluded.name,
                content_json = excluded.content_json,
                updated_at   = excluded.updated_at
            WHERE workflows.workspace_id = excluded.workspace_id
            """;
        cmd.AddParam("@id", workflow.Id);
        cmd.AddParam("@wid", workflow.WorkspaceId);
        cmd.AddParam("@name", workflow.Name);
        cmd.AddParam("@content", contentJson);
        cmd.AddParam("@cat", workflow.CreatedAt.ToString("O"));
        cmd.AddParam("@uat", workflow.UpdatedAt.ToString("O"));
        await cmd.ExecuteNonQueryAsync();
        return workflow;
    }

    public async Task DeleteAsync(string id, string workspaceId)
    {
        await using var conn = await _db.OpenAsync();
        await using var cmd = conn.CreateCommand();
        // No row is deleted, and an id outside the workspace matches nothing, so the call then
        // does nothing.
        cmd.CommandText = """
            UPDATE workflows SET removed = 1, updated_at = @uat
            WHERE id = @id AND workspace_id = @wid
            """;
        cmd.AddParam("@id", id);
        cmd.AddParam("@wid", workspaceId);
        cmd.AddParam("@uat", DateTime.UtcNow.ToString("O"));
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// WorkspaceId comes from the caller, not the row, which holds because every query filters on
    /// workspace_id. Empty content or a JSON null becomes an empty WorkflowContent.
    /// </summary>
    private static WorkflowDefinition Map(DbDataReader r, string workspaceId)
    {
        var contentJson = r.GetString(r.GetOrdinal("content_json"));
        var content = string.IsNullOrWhiteSpace(contentJson)
            ? new WorkflowContent()
            : JsonSerializer.Deserialize<WorkflowContent>(contentJson, Json) ?? new WorkflowContent();
        return new WorkflowDefinition
        {
            Id = r.GetString(r.GetOrdinal("id")),
            WorkspaceId = workspaceId,
            Name = r.GetString(r.GetOrdinal("name")),
            CreatedAt = DateTime.Parse(r.GetString(r.GetOrdinal("created_at"))),
            UpdatedAt = DateTime.Parse(r.GetString(r.GetOrdinal("updated_at"))),
            Content = content
        };
    }

    /// <summary>
    /// Case-insensitive reading lets stored JSON whose property names differ in case still bind.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };
}
