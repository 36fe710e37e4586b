/*
 * Exposes HTTP endpoints for a workspace's bot queues: listing, reading, creating, updating,
 * enabling, deleting, running, version history, and resuming or cancelling executions. Each action
 * first resolves the current workspace through the base controller, and write or run actions also
 * check a role; either check stops the action by returning its error result. Create, update and
 * restore save through the queue repository, then start an audit entry and a JSON version snapshot
 * built by ToSaveRequest. RestoreVersion reads that snapshot back as a SaveQueueRequest and
 * replays it through FromRequest, so ToSaveRequest and FromRequest must stay symmetric.
 */
using TalvaTor.Backend.Dtos;
using TalvaTor.Backend.Infrastructure;
using TalvaTor.Backend.Services.Audit;
using TalvaTor.Backend.Services.Dispatch;
using TalvaTor.Backend.Services.Queues;
using TalvaTor.Backend.Services.Versioning;
using TalvaTor.Shared.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Text.Json;

namespace TalvaTor.Backend.Controllers;

[Route("api/queues")]
public class QueuesController : WorkspaceApiController
{
    private readonly IQueueRepository _repo;
    private readonly IJobDispatchService _dispatch;
    private readonly AuditLogService _audit;
    private readonly IEntityVersionRepository _versions;
    /// <summary>
    /// Kept besides being passed to the base so actions can read UserEmail; a null email is logged
    /// as an empty string.
    /// </summary>
    private readonly WorkspaceContext _ws;
    /// <summary>
    /// Entity type key shared by audit entries and version snapshots; restore only finds snapshots
    /// stored under this same key.
    /// </summary>
    private const string EntityType = "Queue";

    public QueuesController(
        IQueueRepository repo,
        IJobDispatchService dispatch,
        AuditLogService audit,
        IEntityVersionRepository versions,
        WorkspaceContext ws) : base(ws)
    {
        _repo = repo;
        _dispatch = dispatch;
        _audit = audit;
        _versions = versions;
        _ws = ws;
    }

    [HttpGet]
    public async Task<ActionResult<List<QueueDto>>> List()
    {
        // RequireWorkspace yields a non-null result only on failure, and that result is returned
        // unchanged; otherwise wsId scopes the repository query.
        if (RequireWorkspace(out var wsId) is { } err) return err;
        var items = await _repo.GetAllAsync(wsId);
        return Ok(items.Select(ToDto).ToList());
    }

    [HttpGet("{id}")]
    public async Task<ActionResult<QueueDto>> GetById(string id)
    {
        if (RequireWorkspace(out var wsId) is { } err) return err;
        // The lookup is scoped by workspace, so a queue belonging to another workspace gives 404
        // rather than its data.
        var q = await _repo.GetByIdAsync(id, wsId);
        if (q == null)
            return NotFound();
        return Ok(ToDto(q));
    }

    [HttpPost]
    public async Task<ActionResult<QueueDto>> Create([FromBody] SaveQueueRequest req)
    {
        if (RequireWorkspace(out var workspaceId) is { } wsErr) return wsErr;
        if (RequireRole("Dev") is { } rbacErr) return rbacErr;
        var queue = FromRequest(req, workspaceId);
        // The request carries no Id, so the audit entry, version snapshot and Location header all
        // use whatever Id the queue holds after SaveAsync.
        await _repo.SaveAsync(queue);
        // The audit and version tasks are discarded rather than awaited, so the response is sent
        // without waiting for them.
        _ = _audit.LogAsync(workspaceId, _ws.UserEmail ?? "", "CREATE", EntityType, queue.Id, queue.Name);
        // The snapshot stores the request shape, not the DTO, so RestoreVersion can deserialize it
        // straight into a SaveQueueRequest.
        _ = _versions.SaveVersionAsync(workspaceId, EntityType, queue.Id, JsonSerializer.Serialize(ToSaveRequest(queue)), _ws.UserEmail ?? "");
        return CreatedAtAction(nameof(GetById), new { id = queue.Id }, ToDto(queue));
    }

    [HttpPut("{id}")]
    public async Task<ActionResult<QueueDto>> Update(string id, [FromBody] SaveQueueRequest req)
    {
        if (RequireWorkspace(out var workspaceId) is { } wsErr) return wsErr;
        if (RequireRole("Dev") is { } rbacErr) return rbacErr;
        var existing = await _repo.GetByIdAsync(id, workspaceId);
        if (existing == null)
            return NotFound();
        // FromRequest builds a fresh object, so the route id and the original creation time are
        // copied onto it before saving.
        var queue = FromRequest(req, workspaceId);
        queue.Id = id;
        queue.CreatedAt = existing.CreatedAt;
        await _repo.SaveAsync(queue);
        _ = _audit.LogAsync(workspaceId, _ws.UserEmail ?? "", "UPDATE", EntityType, queue.Id, queue.Name);
        _ = _versions.SaveVersionAsync(workspaceId, EntityType, queue.Id, JsonSerializer.Serialize(ToSaveRequest(queue)), _ws.UserEmail ?? "");
        return Ok(ToDto(queue));
    }

    [HttpGet("{id}/versions")]
    public async Task<ActionResult<List<EntityVersionDto>>> ListVersions(string id)
    {
        if (RequireWorkspace(out var wsId) is { } err) return err;
        // The queue must still exist in this workspace before its history is read, so a deleted
        // queue's versions are not listed.
        var q = await _repo.GetByIdAsync(id, wsId);
        if (q == null) return NotFound();
        var list = await _versions.ListAsync(wsId, EntityType, id);
        // Only metadata is listed here; a version's content JSON is fetched one at a time through
        // GetVersion.
        return Ok(list.Select(v => new EntityVersionDto(v.Version, v.CreatedBy, v.CreatedAt)).ToList());
    }

    [HttpGet("{id}/versions/{version}")]
    public async Task<ActionResult<EntityVersionContentDto>> GetVersion(string id, int version)
    {
        if (RequireWorkspace(out var wsId) is { } err) return err;
        var q = await _repo.GetByIdAsync(id, wsId);
        if (q == null) return NotFound();
        var entry = await _versions.GetAsync(wsId, EntityType, id, version);
        if (entry == null) return NotFound();
        return Ok(new EntityVersionContentDto(entry.Version, entry.ContentJson, entry.CreatedBy, entry.CreatedAt));
    }

    [HttpPost("{id}/versions/{version}/restore")]
    public async Task<ActionResult<QueueDto>> RestoreVersion(string id, int version)
    {
        if (RequireWorkspace(out var workspaceId) is { } err) return err;
        if (RequireRole("Dev") is { } rbacErr) return rbacErr;
        var existing = await _repo.GetByIdAsync(id, workspaceId!);
        if (existing == null) return NotFound();
        var entry = await _versions.GetAsync(workspaceId!, EntityType, id, version);
        if (entry == null) return NotFound(new { error = "Version not found." });
        // Deserialize returns null only for a JSON null literal, which becomes an exception here;
        // malformed JSON throws from the deserializer itself.
        var saved = JsonSerializer.Deserialize<SaveQueueRequest>(entry.ContentJson)
            ?? throw new InvalidOperationException("Stored version content could not be parsed.");
        // The snapshot goes through FromRequest like a new request, so the same defaults for item
        // order and failure policy apply.
        var restored = FromRequest(saved, workspaceId!);
        restored.Id = id;
        restored.CreatedAt = existing.CreatedAt;
        await _repo.SaveAsync(restored);
        _ = _audit.LogAsync(workspaceId!, _ws.UserEmail ?? "", "RESTORE", EntityType,
                            restored.Id, restored.Name, $"Restored from v{version}");
        // Restoring writes another version rather than rewinding, so restoring v2 after v5 stores
        // the v2 content as a new entry.
        _ = _versions.SaveVersionAsync(workspaceId!, EntityType, restored.Id, JsonSerializer.Serialize(ToSaveRequest(restored)), _ws.UserEmail ?? "");
        return Ok(ToDto(restored));
    }

    [HttpPut("{id}/enabled")]
    public async Task<IActionResult> SetEnabled(string id, [FromBody] SetQueueEnabledRequest req)
    {
        if (RequireWorkspace(out var wsId) is { } wsErr) return wsErr;
        if (RequireRole("Dev") is { } rbacErr) return rbacErr;
        // SetEnabledAsync receives only the id, so this workspace-scoped lookup is what keeps the
        // change inside the caller's workspace.
        var q = await _repo.GetByIdAsync(id, wsId);
        if (q == null) return NotFound();
        await _repo.SetEnabledAsync(id, req.Enabled);
        return NoContent();
    }

    [HttpDelete("{id}")]
    public async Task<IActionResult> Delete(string id)
    {
        if (RequireWorkspace(out var workspaceId) is { } wsErr) return wsErr;
        if (RequireRole("Dev") is { } rbacErr) return rbacErr;
        // Loaded before deletion so the audit entry can still record the queue's name.
        var existing = await _repo.GetByIdAsync(id, workspaceId!);
        if (existing == null)
            return NotFound();
        await _repo.DeleteAsync(id, workspaceId!);
        _ = _audit.LogAsync(workspaceId!, _ws.UserEmail ?? "", "DELETE", EntityType, existing.Id, existing.Name);
        return NoContent();
    }

    [HttpPost("{id}/run")]
    public async Task<IActionResult> Run(string id)
    {
        if (RequireWorkspace(out var workspaceId) is { } wsErr) return wsErr;
        // Running needs the Runner role, whereas editing, restoring or deleting a queue needs Dev.
        if (RequireRole("Runner") is { } rbacErr) return rbacErr;
        var q = await _repo.GetByIdAsync(id, workspaceId!);
        if (q == null) return NotFound();
        // A queue is enqueued only when it is enabled and has at least one item; 202 means queued,
        // not finished.
        if (!q.IsEnabled) return BadRequest(new { error = "Queue is disabled." });
        if (q.Items.Count == 0) return BadRequest(new { error = "Queue has no items." });
        await _repo.EnqueueRunAsync(q.Id, q.Name, workspaceId!);
        _ = _audit.LogAsync(workspaceId!, _ws.UserEmail ?? "", "RUN", EntityType, q.Id, q.Name);
        return Accepted(new { message = "Queue enqueued for execution." });
    }

    [HttpPost("executions/{execId}/resume")]
    public async Task<IActionResult> ResumeExecution(string execId)
    {
        if (RequireWorkspace(out var workspaceId) is { } wsErr) return wsErr;
        if (RequireRole("Runner") is { } rbacErr) return rbacErr;
        // Resume and cancel are handed to the dispatch service with the workspace id, and any
        // false result is answered with 404.
        var ok = await _dispatch.ResumeQueueExecutionAsync(execId, workspaceId!);
        if (!ok) return NotFound(new { error = "Execution not found or not paused." });
        return Ok(new { message = "Execution resumed." });
    }

    [HttpPost("executions/{execId}/cancel")]
    public async Task<IActionResult> CancelExecution(string execId)
    {
        if (RequireWorkspace(out var workspaceId) is { } wsErr) return wsErr;
        if (RequireRole("Runner") is { } rbacErr) return rbacErr;
        var ok = await _dispatch.CancelQueueExecutionAsync(execId, workspaceId!);
        if (!ok) return NotFound(new { error = "Execution not found or already finished." });
        return Ok(new { message = "Execution cancelled." });
    }

    // ── Mappers ───────────────────────────────────────────────────

    private static BotQueue FromRequest(SaveQueueRequest req, string workspaceId)
    {
        // The TryParse result is ignored, so a missing or unknown environment name leaves assetEnv
        // at the enum's default value.
        Enum.TryParse<AssetEnvironment>(req.AssetEnvironment, out var assetEnv);
        // Name must be non-null because Trim is called on it, and a blank description is stored as
        // null. ItemType uses Enum.Parse, so an unknown item type throws instead of defaulting.
        // Order keeps positive values and fills the others from the 1-based list position: orders
        // 0, 0, 5 become 1, 2, 5. An OnFailure value that still fails to parse after the GoNext
        // mapping falls back to StopQueue.
        return new BotQueue
        {
            WorkspaceId      = workspaceId,
            Name             = req.Name.Trim(),
            Description      = string.IsNullOrWhiteSpace(req.Description) ? null : req.Description.Trim(),
            IsEnabled        = req.IsEnabled,
            AssetEnvironment = assetEnv,
            Items            = req.Items.Select((i, idx) => new QueueItem
            {
                ItemType        = Enum.Parse<QueueItemType>(i.ItemType),
                BotId           = i.BotId,
                BotName         = i.BotName,
                BotFilePath     = i.BotFilePath,
                WorkflowId      = i.WorkflowId,
                WorkflowName    = i.WorkflowName,
                RunnerId        = i.RunnerId,
                RunnerGroupId   = i.RunnerGroupId,
                RunnerName      = i.RunnerName,
                Order               = i.Order > 0 ? i.Order : idx + 1,
                RetryCount          = i.RetryCount,
                // The web sends "GoNext" for "Continue (parallel)".
                OnFailure           = Enum.TryParse<QueueOnFailure>(i.OnFailure == "GoNext" ? nameof(QueueOnFailure.Continue) : i.OnFailure, out var of) ? of : QueueOnFailure.StopQueue,
                DelayAfterSeconds   = i.DelayAfterSeconds
            }).ToList()
        };
    }

    /// <summary>
    /// Reverses FromRequest by writing enums back as their names, producing the snapshot that
    /// RestoreVersion later replays.
    /// </summary>
    private static SaveQueueRequest ToSaveRequest(BotQueue q)
        => new()
        {
            Name             = q.Name,
            Description      = q.Description,
            IsEnabled        = q.IsEnabled,
            AssetEnvironment = q.AssetEnvironment.ToString(),
            Items            = q.Items.Select(i => new SaveQueueItemRequest
            {
                ItemType          = i.ItemType.ToString(),
                BotId             = i.BotId,
                BotName           = i.BotName,
                BotFilePath       = i.BotFilePath,
                WorkflowId        = i.WorkflowId,
                WorkflowName      = i.WorkflowName,
                RunnerId          = i.RunnerId,
                RunnerGroupId     = i.RunnerGroupId,
                RunnerName        = i.RunnerName,
                Order             = i.Order,
                RetryCount        = i.RetryCount,
                OnFailure         = i.OnFailure.ToString(),
                DelayAfterSeconds = i.DelayAfterSeconds
            }).ToList()
        };

    /// <summary>
    /// Maps a queue to its API shape, sending item type, failure policy and asset environment as
    /// enum names.
    /// </summary>
    private static QueueDto ToDto(BotQueue q) => new(
        q.Id, q.Name, q.Description, q.IsEnabled,
        q.Items.Select(i => new QueueItemDto(
            i.Id, i.ItemType.ToString(),
            i.BotId, i.BotName, i.BotFilePath,
            i.WorkflowId, i.WorkflowName,
            i.RunnerId, i.RunnerGroupId, i.RunnerName,
            i.Order, i.RetryCount, i.OnFailure.ToString(),
            i.DelayAfterSeconds)).ToList(),
        q.CreatedAt,
        q.AssetEnvironment.ToString());
}
