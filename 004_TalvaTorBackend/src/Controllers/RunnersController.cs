/*
 * Exposes workspace-scoped HTTP endpoints for listing, reading, creating, renaming, deleting and
 * re-keying runners, and for reading a runner's jobs. Each action first resolves the workspace
 * through the base controller and returns its error result if one is produced. Write actions also
 * require the "Dev" role. Every runner lookup passes the workspace id, so a runner from another
 * workspace reads as NotFound. Create, Update and Delete start an audit write without awaiting it.
 */
using TalvaTor.Backend.Dtos;
using TalvaTor.Backend.Infrastructure;
using TalvaTor.Backend.Services.Audit;
using TalvaTor.Backend.Services.Runners;
using TalvaTor.Shared.Auth;
using TalvaTor.Shared.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace TalvaTor.Backend.Controllers;

[Route("api/runners")]
public class RunnersController : WorkspaceApiController
{
    private readonly IRunnerRepository _repo;
    private readonly IRunnerJobRepository _jobRepo;
    private readonly AuditLogService _audit;
    /// <summary>
    /// Read for the acting user's email in audit entries. It is the same instance that is handed to
    /// the base constructor.
    /// </summary>
    private readonly WorkspaceContext _workspaceContext;

    public RunnersController(
        IRunnerRepository repo,
        IRunnerJobRepository jobRepo,
        AuditLogService audit,
        WorkspaceContext workspaceContext) : base(workspaceContext)
    {
        _repo = repo;
        _jobRepo = jobRepo;
        _audit = audit;
        _workspaceContext = workspaceContext;
    }

    [HttpGet]
    public async Task<ActionResult<List<RunnerListItem>>> List()
    {
        // RequireWorkspace yields a non-null result only on failure. The `is { }` pattern returns
        // that result, and otherwise workspaceId is set.
        if (RequireWorkspace(out var workspaceId) is { } err) return err;

        var runners = await _repo.GetAllAsync(workspaceId);
        return Ok(runners.Select(ToListItem).ToList());
    }

    [HttpGet("{id}")]
    public async Task<ActionResult<RunnerListItem>> GetById(string id)
    {
        if (RequireWorkspace(out var workspaceId) is { } err) return err;

        var runner = await _repo.GetByIdAsync(id, workspaceId);
        if (runner is null) return NotFound();
        return Ok(ToListItem(runner));
    }

    [HttpPut("{id}")]
    public async Task<ActionResult<RunnerListItem>> Update(string id, [FromBody] UpdateRunnerRequest req)
    {
        if (RequireWorkspace(out var workspaceId) is { } wsErr) return wsErr;
        // Runs after the workspace check, so a request failing both checks gets the workspace
        // error.
        if (RequireRole("Dev") is { } roleErr) return roleErr;

        var runner = await _repo.GetByIdAsync(id, workspaceId);
        if (runner is null) return NotFound();

        // Both fields are overwritten from the request rather than merged with the stored values.
        runner.Name = req.Name;
        runner.Description = req.Description;
        await _repo.SaveAsync(runner);

        // The returned task is discarded, so the response is sent without waiting for the audit
        // write or observing its failure. A missing email is logged as an empty string.
        _ = _audit.LogAsync(workspaceId, _workspaceContext.UserEmail ?? "", "UPDATE",
            "Runner", runner.Id, runner.Name);

        return Ok(ToListItem(runner));
    }

    [HttpPost("{id}/regenerate-key")]
    public async Task<ActionResult<RegenerateKeyResponse>> RegenerateKey(string id)
    {
        if (RequireWorkspace(out var workspaceId) is { } wsErr) return wsErr;
        if (RequireRole("Dev") is { } roleErr) return roleErr;

        var runner = await _repo.GetByIdAsync(id, workspaceId);
        if (runner is null) return NotFound();

        // Only the hash is persisted. The plain key appears once, in this response, and the
        // previous key's hash is replaced.
        var apiKey = RunnerApiKeyHelper.GenerateApiKey();
        runner.ApiKeyHash = RunnerApiKeyHelper.ComputeHash(apiKey);
        await _repo.SaveAsync(runner);

        return Ok(new RegenerateKeyResponse(apiKey));
    }

    [HttpPost]
    public async Task<ActionResult<CreateRunnerResponse>> Create([FromBody] CreateRunnerRequest req)
    {
        if (RequireWorkspace(out var workspaceId) is { } wsErr) return wsErr;
        if (RequireRole("Dev") is { } roleErr) return roleErr;

        var apiKey = RunnerApiKeyHelper.GenerateApiKey();
        var runner = new Runner
        {
            Name = req.Name,
            Description = req.Description,
            WorkspaceId = workspaceId,
            ApiKeyHash = RunnerApiKeyHelper.ComputeHash(apiKey),
            Status = RunnerStatus.Offline
        };

        await _repo.SaveAsync(runner);

        _ = _audit.LogAsync(workspaceId, _workspaceContext.UserEmail ?? "", "CREATE",
            "Runner", runner.Id, runner.Name);

        // Returns 201 with a Location pointing at GetById for the new id. The body carries the
        // plain API key alongside the identifiers.
        return CreatedAtAction(nameof(GetById), new { id = runner.Id },
            new CreateRunnerResponse(runner.Id, runner.Name, apiKey, runner.WorkspaceId));
    }

    [HttpDelete("{id}")]
    public async Task<IActionResult> Delete(string id)
    {
        if (RequireWorkspace(out var workspaceId) is { } wsErr) return wsErr;
        if (RequireRole("Dev") is { } roleErr) return roleErr;

        var runner = await _repo.GetByIdAsync(id, workspaceId);
        if (runner is null) return NotFound();

        // Deletes by id alone. The workspace-scoped lookup above is what stops a runner in another
        // workspace from being deleted.
        await _repo.DeleteAsync(id);

        // Uses the runner object fetched before deletion, so its id and name are still available.
        _ = _audit.LogAsync(workspaceId, _workspaceContext.UserEmail ?? "", "DELETE",
            "Runner", runner.Id, runner.Name);

        return NoContent();
    }

    [HttpGet("{id}/jobs")]
    public async Task<ActionResult<List<RunnerJob>>> GetJobs(string id, [FromQuery] int limit = 50)
    {
        if (RequireWorkspace(out var workspaceId) is { } wsErr) return wsErr;
        // Confirms the runner belongs to this workspace, because the job query below takes only
        // the runner id.
        var runner = await _repo.GetByIdAsync(id, workspaceId);
        if (runner is null) return NotFound();
        // The limit is forwarded as given, defaulting to 50 when the query omits it.
        var jobs = await _jobRepo.GetByRunnerAsync(id, limit);
        return Ok(jobs);
    }

    /// <summary>
    /// Enums are rendered with ToString, so clients receive member names rather than numbers.
    /// </summary>
    private static RunnerListItem ToListItem(Runner r) =>
        new(r.Id, r.Name, r.Description, r.WorkspaceId, r.Status.ToString(),
            r.Hostname, r.Platform, r.LastSeenAt, r.Port, r.OsFamily.ToString());
}
