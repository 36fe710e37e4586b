/*
 * Serves a filtered, paged read of the workspace's audit log. Query parameters become an
 * AuditLogFilter, and the service returns one page of entries plus a total count for the same
 * filter. The entries are then mapped to AuditLogEntryDto.
 */
using TalvaTor.Backend.Services.Audit;
using TalvaTor.Backend.Infrastructure;
using Microsoft.AspNetCore.Mvc;

namespace TalvaTor.Backend.Controllers;

[Route("api/audit")]
public class AuditController : WorkspaceApiController
{
    private readonly AuditLogService _audit;

    public AuditController(AuditLogService audit, WorkspaceContext workspace) : base(workspace)
    {
        _audit = audit;
    }

    [HttpGet]
    public async Task<ActionResult<List<AuditLogEntryDto>>> List(
        [FromQuery] int limit = 100,
        [FromQuery] int offset = 0,
        [FromQuery] string? entityType = null,
        [FromQuery] string? action = null,
        [FromQuery] string? userEmail = null,
        [FromQuery] string? entityName = null,
        [FromQuery] DateTime? fromDate = null,
        [FromQuery] DateTime? toDate = null)
    {
        var error = RequireWorkspace(out var workspaceId);
        if (error is not null) return error;

        // Page size is clamped to 1–500, so 0 becomes 1 and 1000 becomes 500; a negative offset
        // becomes 0.
        limit = Math.Clamp(limit, 1, 500);
        offset = Math.Max(offset, 0);

        var filter = new AuditLogFilter(entityType, action, userEmail, entityName, fromDate, toDate);
        var entries = await _audit.ListAsync(workspaceId, filter, limit, offset);
        var totalCount = await _audit.CountAsync(workspaceId, filter);
        // The total counts every entry matching the filter regardless of limit and offset, so a
        // client can work out the page count from this header.
        Response.Headers["X-Total-Count"] = totalCount.ToString();

        var items = entries.Select(e => new AuditLogEntryDto(
            e.Id, e.UserEmail, e.Action, e.EntityType, e.EntityId,
            e.EntityName, e.Details, e.CreatedAt)).ToList();
        return Ok(items);
    }
}

/// <summary>
/// Response shape for one audit entry; the entity id, name and details may be null.
/// </summary>
public record AuditLogEntryDto(
    string Id, string UserEmail, string Action, string EntityType,
    string? EntityId, string? EntityName, string? Details, DateTime CreatedAt);
