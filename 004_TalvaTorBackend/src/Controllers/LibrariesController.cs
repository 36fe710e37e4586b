/*
 * Exposes workspace-scoped HTTP endpoints to list, add, approve, reject and delete the Python
 * libraries stored through the injected library repository. Every action first resolves the
 * current workspace id from the shared WorkspaceContext, and every action except listing also
 * requires the Dev role. Approve, Reject and Delete load the library, refuse system entries and
 * treat a library from another workspace as not found. Responses are mapped to LibraryDto through
 * a single converter.
 */
using TalvaTor.Backend.Dtos;
using TalvaTor.Backend.Infrastructure;
using TalvaTor.Backend.Services.Libraries;
using TalvaTor.Shared.Models;
using Microsoft.AspNetCore.Mvc;

namespace TalvaTor.Backend.Controllers;

[Route("api/libraries")]
public class LibrariesController(ILibraryRepository libs, WorkspaceContext workspace) : WorkspaceApiController(workspace)
{
    [HttpGet]
    public async Task<ActionResult<List<LibraryDto>>> GetAll(CancellationToken ct)
    {
        // RequireWorkspace yields a ready error result when no workspace is resolved, which is
        // returned as is; otherwise workspaceId scopes the query.
        if (RequireWorkspace(out var workspaceId) is { } err) return err;
        var all = await libs.GetAllForWorkspaceAsync(workspaceId, ct);
        return Ok(all.Select(ToDto).ToList());
    }

    [HttpPost]
    public async Task<ActionResult<LibraryDto>> Add([FromBody] AddLibraryRequest req, CancellationToken ct)
    {
        if (RequireWorkspace(out var workspaceId) is { } err) return err;
        if (RequireRole("Dev") is { } forbidden) return forbidden;

        // Whitespace-only values count as missing, so "  " for either field gets a 400 before
        // anything is stored.
        if (string.IsNullOrWhiteSpace(req.ImportName) || string.IsNullOrWhiteSpace(req.PipPackage))
            return BadRequest(new { error = "ImportName and PipPackage are required." });

        // The caller's email is recorded as both adder and approver, and a missing email becomes
        // an empty string.
        var lib = new PythonLibrary
        {
            WorkspaceId = workspaceId,
            ImportName = req.ImportName.Trim().ToLowerInvariant(),
            PipPackage = req.PipPackage.Trim(),
            VersionRange = req.VersionRange?.Trim() ?? "",
            Status = "Approved", // Dev-added packages are immediately approved
            IsSystem = false,
            AddedBy = workspace.UserEmail ?? "",
            ApprovedBy = workspace.UserEmail ?? "",
        };
        await libs.SaveAsync(lib, ct);
        return Ok(ToDto(lib));
    }

    [HttpPut("{id}/approve")]
    public async Task<ActionResult> Approve(string id, CancellationToken ct)
    {
        if (RequireWorkspace(out var workspaceId) is { } err) return err;
        if (RequireRole("Dev") is { } forbidden) return forbidden;

        var lib = await libs.GetByIdAsync(id, ct);
        if (lib is null) return NotFound();
        if (lib.IsSystem) return BadRequest(new { error = "System libraries cannot be modified." });
        // A library from another workspace gets the same 404 as a missing one; the system check
        // runs first, so a system library yields 400 whatever its workspace.
        if (lib.WorkspaceId != workspaceId) return NotFound();

        // The status change and the acting user's email are passed together to the repository by
        // id.
        await libs.SetStatusAsync(id, "Approved", workspace.UserEmail ?? "", ct);
        return Ok();
    }

    [HttpPut("{id}/reject")]
    public async Task<ActionResult> Reject(string id, CancellationToken ct)
    {
        if (RequireWorkspace(out var workspaceId) is { } err) return err;
        if (RequireRole("Dev") is { } forbidden) return forbidden;

        var lib = await libs.GetByIdAsync(id, ct);
        if (lib is null) return NotFound();
        if (lib.IsSystem) return BadRequest(new { error = "System libraries cannot be modified." });
        if (lib.WorkspaceId != workspaceId) return NotFound();

        await libs.SetStatusAsync(id, "Rejected", workspace.UserEmail ?? "", ct);
        return Ok();
    }

    [HttpDelete("{id}")]
    public async Task<ActionResult> Delete(string id, CancellationToken ct)
    {
        if (RequireWorkspace(out var workspaceId) is { } err) return err;
        if (RequireRole("Dev") is { } forbidden) return forbidden;

        var lib = await libs.GetByIdAsync(id, ct);
        if (lib is null) return NotFound();
        // Same guard order as approve and reject: existence, then system flag, then workspace
        // ownership.
        if (lib.IsSystem) return BadRequest(new { error = "System libraries cannot be deleted." });
        if (lib.WorkspaceId != workspaceId) return NotFound();

        await libs.DeleteAsync(id, ct);
        return Ok();
    }

    private static LibraryDto ToDto(PythonLibrary l) => new(
        l.Id, l.WorkspaceId, l.ImportName, l.PipPackage, l.VersionRange,
        l.Status, l.IsSystem, l.AddedBy, l.ApprovedBy, l.CreatedAt);
}
