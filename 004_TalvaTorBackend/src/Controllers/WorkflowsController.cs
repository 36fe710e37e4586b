/*
 * Serves the workspace-scoped REST API for workflow definitions: create, edit, rename, delete,
 * version history and restore, plus starting, cancelling and inspecting executions. Every action
 * first resolves the caller's workspace through the base class. Changes need the Dev role, while
 * running and cancelling need Runner. Create, Update and RestoreVersion share one path: they
 * validate edge connection types, save the definition, and then start an audit entry and a
 * snapshot in the version store without awaiting either. Snapshots are serialized
 * SaveWorkflowRequest objects, which is the same shape RestoreVersion reads back.
 */
using TalvaTor.Backend.Dtos;
using TalvaTor.Backend.Infrastructure;
using TalvaTor.Backend.Services.Audit;
using TalvaTor.Backend.Services.Versioning;
using TalvaTor.Backend.Services.Workflows;
using TalvaTor.Shared.Models;
using Microsoft.AspNetCore.Mvc;

namespace TalvaTor.Backend.Controllers;

[Route("api/workflows")]
public class WorkflowsController : WorkspaceApiController
{
    private const string EntityType = "Workflow";

    private readonly IWorkflowRepository _repo;
    private readonly IWorkflowExecutorService _execSvc;
    private readonly IWorkflowExecutionRepository _execRepo;
    private readonly AuditLogService _audit;
    private readonly IEntityVersionRepository _versions;
    private readonly WorkspaceContext _workspace;
    /// <summary>
    /// The only edge ConnectionType values ValidateContent accepts. The match is ordinal and
    /// case-sensitive, so "success" is rejected.
    /// </summary>
    private static readonly HashSet<string> AllowedConnectionTypes = new() { "Success", "Failure", "Value" };

    public WorkflowsController(
        IWorkflowRepository repo,
        IWorkflowExecutorService execSvc,
        IWorkflowExecutionRepository execRepo,
        AuditLogService audit,
        IEntityVersionRepository versions,
        WorkspaceContext workspace) : base(workspace)
    {
        _repo = repo;
        _execSvc = execSvc;
        _execRepo = execRepo;
        _audit = audit;
        _versions = versions;
        _workspace = workspace;
    }

    /// <summary>
    /// Produces the snapshot shape stored as version ContentJson. Only Name and Content are kept,
    /// so ids and timestamps are never part of a version.
    /// </summary>
    private static SaveWorkflowRequest ToSaveRequest(WorkflowDefinition w) => new()
    {
        Name = w.Name,
        Content = w.Content,
    };

    /// <summary>
    /// A null result means the content is valid. Null content also passes, because callers
    /// substitute an empty WorkflowContent. The first edge with a type outside the allowed set
    /// stops the check, and its message names that type and lists the allowed ones.
    /// </summary>
    private static string? ValidateContent(WorkflowContent? content)
    {
        if (content is null) return null;
        foreach (var edge in content.Edges)
        {
            if (!AllowedConnectionTypes.Contains(edge.ConnectionType))
                return $"Invalid edge ConnectionType '{edge.ConnectionType}'. Must be one of: {string.Join(", ", AllowedConnectionTypes)}.";
        }
        return null;
    }

    [HttpGet]
    public async Task<ActionResult<List<WorkflowDto>>> List()
    {
        var ws = RequireWorkspace(out var workspaceId);
        if (ws != null) return ws;
        var all = await _repo.GetAllAsync(workspaceId);
        return Ok(all.Select(ToDto).ToList());
    }

    [HttpGet("{id}")]
    public async Task<ActionResult<WorkflowDto>> GetById(string id)
    {
        var ws = RequireWorkspace(out var workspaceId);
        if (ws != null) return ws;
        var wf = await _repo.GetByIdAsync(id, workspaceId);
        if (wf == null) return NotFound();
        return Ok(ToDto(wf));
    }

    [HttpPost]
    public async Task<ActionResult<WorkflowDto>> Create([FromBody] SaveWorkflowRequest req)
    {
        var ws = RequireWorkspace(out var workspaceId);
        if (ws != null) return ws;
        // Reads need only a workspace, but creation requires Dev or higher. Under RoleLevel that
        // means Dev, Admin or Owner.
        var roleCheck = RequireRole("Dev");
        if (roleCheck != null) return roleCheck;

        var name = req.Name.Trim();
        if (string.IsNullOrEmpty(name)) return BadRequest(new { error = "Name is required." });

        var contentErr = ValidateContent(req.Content);
        if (contentErr != null) return BadRequest(new { error = contentErr });

        var wf = new WorkflowDefinition
        {
            Id = Guid.NewGuid().ToString(),
            WorkspaceId = workspaceId,
            Name = name,
            Content = req.Content ?? new WorkflowContent()
        };
        await _repo.SaveAsync(wf);

        // The audit and version tasks are discarded rather than awaited. The 201 response
        // therefore does not wait for them, and their outcome never changes the status code.
        _ = _audit.LogAsync(workspaceId, _workspace.UserEmail ?? "", "CREATE", EntityType, wf.Id, wf.Name);
        _ = _versions.SaveVersionAsync(workspaceId, EntityType, wf.Id,
            System.Text.Json.JsonSerializer.Serialize(ToSaveRequest(wf)), _workspace.UserEmail ?? "");

        return CreatedAtAction(nameof(GetById), new { id = wf.Id }, ToDto(wf));
    }

    [HttpPut("{id}")]
    public async Task<ActionResult<WorkflowDto>> Update(string id, [FromBody] SaveWorkflowRequest req)
    {
        var ws = RequireWorkspace(out var workspaceId);
        if (ws != null) return ws;
        var roleCheck = RequireRole("Dev");
        if (roleCheck != null) return roleCheck;

        var existing = await _repo.GetByIdAsync(id, workspaceId);
        if (existing == null) return NotFound();

        var contentErr = ValidateContent(req.Content);
        if (contentErr != null) return BadRequest(new { error = contentErr });

        // A blank or whitespace name keeps the stored name. A null Content does not keep the
        // stored graph; it replaces it with an empty WorkflowContent.
        var name = string.IsNullOrWhiteSpace(req.Name) ? existing.Name : req.Name.Trim();
        existing.Name = name;
        existing.Content = req.Content ?? new WorkflowContent();
        await _repo.SaveAsync(existing);

        _ = _audit.LogAsync(workspaceId, _workspace.UserEmail ?? "", "UPDATE", EntityType, existing.Id, existing.Name);
        _ = _versions.SaveVersionAsync(workspaceId, EntityType, existing.Id,
            System.Text.Json.JsonSerializer.Serialize(ToSaveRequest(existing)), _workspace.UserEmail ?? "");

        return Ok(ToDto(existing));
    }

    // ---------------- Versioning ----------------

    [HttpGet("{id}/versions")]
    public async Task<ActionResult<List<EntityVersionDto>>> ListVersions(string id)
    {
        var ws = RequireWorkspace(out var workspaceId);
        if (ws != null) return ws;

        // The workflow lookup is scoped by workspace, so a version list for another workspace's
        // workflow id returns 404 before the version store is queried.
        var wf = await _repo.GetByIdAsync(id, workspaceId);
        if (wf is null) return NotFound();

        var versions = await _versions.ListAsync(workspaceId, EntityType, id);
        return Ok(versions.Select(v => new EntityVersionDto(v.Version, v.CreatedBy, v.CreatedAt)).ToList());
    }

    [HttpGet("{id}/versions/{version}")]
    public async Task<ActionResult<EntityVersionContentDto>> GetVersion(string id, int version)
    {
        var ws = RequireWorkspace(out var workspaceId);
        if (ws != null) return ws;

        var wf = await _repo.GetByIdAsync(id, workspaceId);
        if (wf is null) return NotFound();

        var v = await _versions.GetAsync(workspaceId, EntityType, id, version);
        if (v is null) return NotFound();

        return Ok(new EntityVersionContentDto(v.Version, v.ContentJson, v.CreatedBy, v.CreatedAt));
    }

    [HttpPost("{id}/versions/{version}/restore")]
    public async Task<ActionResult<WorkflowDto>> RestoreVersion(string id, int version)
    {
        var ws = RequireWorkspace(out var workspaceId);
        if (ws != null) return ws;
        var roleCheck = RequireRole("Dev");
        if (roleCheck != null) return roleCheck;

        var existing = await _repo.GetByIdAsync(id, workspaceId);
        if (existing is null) return NotFound();

        var v = await _versions.GetAsync(workspaceId, EntityType, id, version);
        if (v is null) return NotFound(new { error = "Version not found." });

        // A stored snapshot that deserializes to null is treated as corrupt data and throws
        // instead of returning a client error.
        var restored = System.Text.Json.JsonSerializer.Deserialize<SaveWorkflowRequest>(v.ContentJson)
            ?? throw new InvalidOperationException("Stored version content could not be parsed.");

        // Stored content is checked again against the current AllowedConnectionTypes before it
        // replaces the live definition.
        var contentError = ValidateContent(restored.Content);
        if (contentError != null) return BadRequest(new { error = contentError });

        // The same blank-name fallback as Update applies here. Saving a new snapshot afterwards
        // means a restore adds to the history instead of rewinding it.
        existing.Name = string.IsNullOrWhiteSpace(restored.Name) ? existing.Name : restored.Name.Trim();
        existing.Content = restored.Content ?? new WorkflowContent();
        await _repo.SaveAsync(existing);

        _ = _audit.LogAsync(workspaceId, _workspace.UserEmail ?? "", "RESTORE", EntityType, existing.Id, existing.Name, $"Restored from v{version}");
        _ = _versions.SaveVersionAsync(workspaceId, EntityType, existing.Id,
            System.Text.Json.JsonSerializer.Serialize(ToSaveRequest(existing)), _workspace.UserEmail ?? "");

        return Ok(ToDto(existing));
    }

    /// <summary>
    /// Changes only the name. Unlike Update, it writes no audit entry or version snapshot, and the
    /// Content is left untouched.
    /// </summary>
    [HttpPatch("{id}/name")]
    public async Task<ActionResult<WorkflowDto>> Rename(string id, [FromBody] RenameWorkflowRequest req)
    {
        var ws = RequireWorkspace(out var workspaceId);
        if (ws != null) return ws;
        var roleCheck = RequireRole("Dev");
        if (roleCheck != null) return roleCheck;

        var existing = await _repo.GetByIdAsync(id, workspaceId);
        if (existing == null) return NotFound();
        var name = req.Name.Trim();
        if (string.IsNullOrEmpty(name)) return BadRequest(new { error = "Name is required." });
        existing.Name = name;
        await _repo.SaveAsync(existing);
        return Ok(ToDto(existing));
    }

    [HttpDelete("{id}")]
    public async Task<IActionResult> Delete(string id)
    {
        var ws = RequireWorkspace(out var workspaceId);
        if (ws != null) return ws;
        var roleCheck = RequireRole("Dev");
        if (roleCheck != null) return roleCheck;

        // The definition is loaded before deletion so that a missing id yields 404 and the name is
        // still available for the audit entry.
        var existing = await _repo.GetByIdAsync(id, workspaceId);
        if (existing == null) return NotFound();
        await _repo.DeleteAsync(id, workspaceId);
        _ = _audit.LogAsync(workspaceId, _workspace.UserEmail ?? "", "DELETE", EntityType, existing.Id, existing.Name);
        return NoContent();
    }

    [HttpPost("{id}/run")]
    public async Task<IActionResult> Run(string id, [FromBody] RunWorkflowRequest? req = null)
    {
        var ws = RequireWorkspace(out var workspaceId);
        if (ws != null) return ws;
        var roleCheck = RequireRole("Runner");
        if (roleCheck != null) return roleCheck;

        var wf = await _repo.GetByIdAsync(id, workspaceId);
        if (wf == null) return NotFound();

        // When AssetEnvironment is missing or fails to parse, the run defaults to Prod.
        // Enum.TryParse here is case-sensitive, so a value that differs from a member name only in
        // case also falls back to Prod.
        AssetEnvironment env =
            req?.AssetEnvironment is not null && Enum.TryParse<AssetEnvironment>(req.AssetEnvironment, out var e)
                ? e : AssetEnvironment.Prod;

        // The execution's status and any error message from StartAsync are returned with 202. A
        // start failure reported this way still comes back as Accepted.
        var exec = await _execSvc.StartAsync(wf, workspaceId, env);
        _ = _audit.LogAsync(workspaceId, _workspace.UserEmail ?? "", "RUN", EntityType, wf.Id, wf.Name);
        return Accepted(new { executionId = exec.Id, status = exec.Status, error = exec.ErrorMessage });
    }

    [HttpPost("executions/{execId}/cancel")]
    public async Task<IActionResult> CancelExecution(string execId)
    {
        var ws = RequireWorkspace(out var workspaceId);
        if (ws != null) return ws;
        var roleCheck = RequireRole("Runner");
        if (roleCheck != null) return roleCheck;
        // A false result covers both an unknown execution and one that has already finished, and
        // both map to the same 404.
        var cancelled = await _execSvc.CancelAsync(execId, workspaceId);
        if (!cancelled) return NotFound(new { error = "Execution not found or already finished." });
        return Ok(new { message = "Execution cancelled." });
    }

    [HttpGet("executions/{execId}")]
    public async Task<IActionResult> GetExecution(string execId)
    {
        var ws = RequireWorkspace(out var workspaceId);
        if (ws != null) return ws;
        // This lookup takes no workspace, so ownership is checked afterwards. A mismatched
        // workspace gets the same 404 as a missing id.
        var exec = await _execRepo.GetByIdAsync(execId);
        if (exec == null || exec.WorkspaceId != workspaceId) return NotFound();
        return Ok(new
        {
            exec.Id,
            exec.Status,
            exec.ErrorMessage,
            exec.LogTail,
            exec.StartedAt,
            exec.FinishedAt,
            exec.CurrentNodeId,
            exec.WorkflowName,
        });
    }

    /// <summary>
    /// Maps a definition to the API shape, passing through the timestamps that the repository
    /// holds.
    /// </summary>
    private static WorkflowDto ToDto(WorkflowDefinition w) =>
        new(w.Id, w.Name, w.CreatedAt, w.UpdatedAt, w.Content);
}
