/*
 * Serves the workspace-scoped HTTP API for runner groups: listing, fetching, creating, renaming
 * and deleting groups, and adding or removing runner members. Every action checks the current
 * workspace through RequireWorkspace before any repository call, and every change also passes
 * RequireRole("Dev"); a non-null result from either check is returned at once. Responses are built
 * by ToDtoAsync, which loads each group's members and maps them with ToListItem. Delete is refused
 * with 409 Conflict while FindUsagesAsync finds bots, triggers, queues or workflows still naming
 * the group.
 */
using TalvaTor.Backend.Dtos;
using TalvaTor.Backend.Infrastructure;
using TalvaTor.Backend.Services.Bots;
using TalvaTor.Backend.Services.Queues;
using TalvaTor.Backend.Services.Runners;
using TalvaTor.Backend.Services.Triggers;
using TalvaTor.Backend.Services.Workflows;
using TalvaTor.Shared.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace TalvaTor.Backend.Controllers;

[Route("api/runner-groups")]
public class RunnerGroupsController : WorkspaceApiController
{
    private readonly IRunnerGroupRepository _repo;
    private readonly IRunnerRepository _runnerRepo;
    private readonly IBotRepository _botRepo;
    private readonly ITriggerRepository _triggerRepo;
    private readonly IQueueRepository _queueRepo;
    private readonly IWorkflowRepository _workflowRepo;
    /// <summary>
    /// Kept beside the base class copy so that AddMember can log the raw workspace id and role
    /// before and during its checks.
    /// </summary>
    private readonly WorkspaceContext _ctx;
    private readonly ILogger<RunnerGroupsController> _logger;

    public RunnerGroupsController(
        IRunnerGroupRepository repo,
        IRunnerRepository runnerRepo,
        IBotRepository botRepo,
        ITriggerRepository triggerRepo,
        IQueueRepository queueRepo,
        IWorkflowRepository workflowRepo,
        WorkspaceContext ctx,
        ILogger<RunnerGroupsController> logger) : base(ctx)
    {
        _repo = repo;
        _runnerRepo = runnerRepo;
        _botRepo = botRepo;
        _triggerRepo = triggerRepo;
        _queueRepo = queueRepo;
        _workflowRepo = workflowRepo;
        _ctx = ctx;
        _logger = logger;
    }

    [HttpGet]
    public async Task<ActionResult<List<RunnerGroupDto>>> List(CancellationToken ct)
    {
        // A non-null result means the workspace check failed and is returned as the response;
        // otherwise workspaceId holds the current workspace.
        if (RequireWorkspace(out var workspaceId) is { } pre) return pre;
        var groups = await _repo.GetAllAsync(workspaceId, ct);
        var dtos = new List<RunnerGroupDto>();
        // Members are loaded one group at a time, so a workspace with N groups costs one list
        // query plus N member queries.
        foreach (var g in groups) dtos.Add(await ToDtoAsync(g, ct));
        return Ok(dtos);
    }

    [HttpGet("{id}")]
    public async Task<ActionResult<RunnerGroupDto>> GetById(string id, CancellationToken ct)
    {
        if (RequireWorkspace(out var workspaceId) is { } pre) return pre;
        // The lookup is scoped by workspaceId, so a group id from another workspace gives 404 like
        // an unknown id.
        var group = await _repo.GetByIdAsync(id, workspaceId, ct);
        if (group == null) return NotFound();
        return Ok(await ToDtoAsync(group, ct));
    }

    [HttpPost]
    public async Task<ActionResult<RunnerGroupDto>> Create([FromBody] CreateRunnerGroupRequest req, CancellationToken ct)
    {
        if (RequireWorkspace(out var workspaceId) is { } pre) return pre;
        // The role check runs only after the workspace check has succeeded.
        if (RequireRole("Dev") is { } forbidRole) return forbidRole;
        // A null, empty or whitespace-only name is rejected; an accepted name is stored trimmed,
        // and a null description becomes "".
        if (string.IsNullOrWhiteSpace(req.Name))
            return BadRequest(new { error = "Name is required." });

        var group = new RunnerGroup
        {
            WorkspaceId = workspaceId,
            Name = req.Name.Trim(),
            Description = req.Description?.Trim() ?? "",
        };
        await _repo.SaveAsync(group, ct);
        // group.Id is read after SaveAsync, and the Location header points at the GetById route
        // for that id.
        return CreatedAtAction(nameof(GetById), new { id = group.Id }, await ToDtoAsync(group, ct));
    }

    [HttpPut("{id}")]
    public async Task<ActionResult<RunnerGroupDto>> Update(string id, [FromBody] UpdateRunnerGroupRequest req, CancellationToken ct)
    {
        if (RequireWorkspace(out var workspaceId) is { } pre) return pre;
        if (RequireRole("Dev") is { } forbidRole) return forbidRole;
        var group = await _repo.GetByIdAsync(id, workspaceId, ct);
        if (group == null) return NotFound();
        // The 404 check runs before name validation, so an unknown id with a blank name still
        // returns NotFound.
        if (string.IsNullOrWhiteSpace(req.Name))
            return BadRequest(new { error = "Name is required." });
        group.Name = req.Name.Trim();
        // An omitted description clears the stored one to "" rather than keeping the old value.
        group.Description = req.Description?.Trim() ?? "";
        await _repo.SaveAsync(group, ct);
        return Ok(await ToDtoAsync(group, ct));
    }

    [HttpDelete("{id}")]
    public async Task<IActionResult> Delete(string id, CancellationToken ct)
    {
        if (RequireWorkspace(out var workspaceId) is { } pre) return pre;
        if (RequireRole("Dev") is { } forbidRole) return forbidRole;
        var group = await _repo.GetByIdAsync(id, workspaceId, ct);
        if (group == null) return NotFound();

        // The usage scan is not given the request's cancellation token.
        var blockers = await FindUsagesAsync(id, workspaceId);
        if (blockers.Count > 0)
            return Conflict(new { error = "Cannot delete group: still referenced by " + string.Join("; ", blockers) + "." });

        await _repo.DeleteAsync(id, ct);
        return NoContent();
    }

    /// <summary>
    /// Loads every bot, trigger, queue and workflow of the workspace and filters them in memory;
    /// each category adds one entry only when it has matches, in the order bots, triggers, queues,
    /// workflows.
    /// </summary>
    private async Task<List<string>> FindUsagesAsync(string groupId, string workspaceId)
    {
        var blockers = new List<string>();

        var bots = await _botRepo.GetAllAsync(workspaceId);
        var botRefs = bots.Where(b => b.RunnerGroupId == groupId).Select(b => b.Name).ToList();
        if (botRefs.Count > 0) blockers.Add("bots [" + string.Join(", ", botRefs) + "]");

        var triggers = await _triggerRepo.GetAllAsync(workspaceId);
        var triggerRefs = triggers.Where(t => t.Items.Any(i => i.RunnerGroupId == groupId))
                                  .Select(t => $"{t.TriggerType} trigger ({t.Id[..8]})").ToList();
        if (triggerRefs.Count > 0) blockers.Add("triggers [" + string.Join(", ", triggerRefs) + "]");

        var queues = await _queueRepo.GetAllAsync(workspaceId);
        var queueRefs = queues.Where(q => q.Items.Any(i => i.RunnerGroupId == groupId))
                              .Select(q => q.Name).ToList();
        if (queueRefs.Count > 0) blockers.Add("queues [" + string.Join(", ", queueRefs) + "]");

        var workflows = await _workflowRepo.GetAllAsync(workspaceId);
        // A workflow counts as a user when any node in its content carries this group id.
        var workflowRefs = workflows.Where(w => w.Content.Nodes.Any(n => n.RunnerGroupId == groupId))
                                    .Select(w => w.Name).ToList();
        if (workflowRefs.Count > 0) blockers.Add("workflows [" + string.Join(", ", workflowRefs) + "]");

        return blockers;
    }

    [HttpPost("{id}/members")]
    public async Task<ActionResult> AddMember(string id, [FromBody] AddGroupMemberRequest req, CancellationToken ct)
    {
        _logger.LogInformation("AddMember called: groupId={GroupId} runnerId={RunnerId} workspaceId(ctx)={WorkspaceCtxId} role={Role}",
            id, req.RunnerId, _ctx.WorkspaceId, _ctx.Role);
        if (RequireWorkspace(out var workspaceId) is { } pre) { _logger.LogWarning("AddMember: RequireWorkspace failed for groupId={GroupId}", id); return pre; }
        if (RequireRole("Dev") is { } forbidRole) { _logger.LogWarning("AddMember: role {Role} below Dev, forbidding", _ctx.Role); return forbidRole; }
        var group = await _repo.GetByIdAsync(id, workspaceId, ct);
        if (group == null) {
            _logger.LogWarning("AddMember: group {GroupId} not found in workspace {WorkspaceId}", id, workspaceId);
            return NotFound();
        }
        // The runner must belong to the same workspace as the group; a missing runner gives 400,
        // since the group named in the route does exist.
        var runner = await _runnerRepo.GetByIdAsync(req.RunnerId, workspaceId);
        if (runner == null) {
            _logger.LogWarning("AddMember: runner {RunnerId} not found in workspace {WorkspaceId}", req.RunnerId, workspaceId);
            return BadRequest(new { error = "Runner not found in this workspace." });
        }
        await _repo.AddMemberAsync(id, req.RunnerId, ct);
        _logger.LogInformation("AddMember: inserted membership group={GroupId} runner={RunnerId}", id, req.RunnerId);
        // The member list is read back only so that the log line can show the group's membership
        // after the insert.
        var membersAfter = await _repo.GetMembersAsync(id, ct);
        _logger.LogInformation("AddMember: group {GroupId} now has {Count} member(s): [{Members}]",
            id, membersAfter.Count, string.Join(",", membersAfter.Select(m => m.Id)));
        return Ok();
    }

    [HttpDelete("{id}/members/{runnerId}")]
    public async Task<ActionResult> RemoveMember(string id, string runnerId, CancellationToken ct)
    {
        if (RequireWorkspace(out var workspaceId) is { } pre) return pre;
        if (RequireRole("Dev") is { } forbidRole) return forbidRole;
        var group = await _repo.GetByIdAsync(id, workspaceId, ct);
        if (group == null) return NotFound();
        // The runner id is not looked up first; once the group exists, the response is Ok whatever
        // the removal call finds.
        await _repo.RemoveMemberAsync(id, runnerId, ct);
        return Ok();
    }

    private async Task<RunnerGroupDto> ToDtoAsync(RunnerGroup g, CancellationToken ct)
    {
        // Membership is loaded on every conversion, so each DTO shows members as they are at
        // response time.
        var members = await _repo.GetMembersAsync(g.Id, ct);
        return new RunnerGroupDto(
            g.Id,
            g.WorkspaceId,
            g.Name,
            g.Description,
            g.CreatedAt,
            members.Select(ToListItem).ToList());
    }

    /// <summary>
    /// Status is sent as its enum name, and the last field is always the fixed text "Unknown".
    /// </summary>
    private static RunnerListItem ToListItem(Runner r) => new(
        r.Id, r.Name, r.Description, r.WorkspaceId,
        r.Status.ToString(), r.Hostname, r.Platform, r.LastSeenAt, r.Port, "Unknown");
}
