/*
 * Exposes workspace-scoped create, read, update and delete over assets through an HTTP API. Each
 * action first resolves the workspace id and checks the "Dev" role through the base controller,
 * then reads or writes through the repository. Create and update trim and upper-case names and
 * groups before saving. Each write also records an audit entry tagged "Group.Name" without waiting
 * for it. Responses pass through ToDto, which hides credential values but still reports which
 * environments hold a value.
 */
using TalvaTor.Backend.Dtos;
using TalvaTor.Backend.Services.Assets;
using TalvaTor.Backend.Services.Audit;
using TalvaTor.Backend.Infrastructure;
using TalvaTor.Shared.Models;
using Microsoft.AspNetCore.Mvc;

namespace TalvaTor.Backend.Controllers;

[Route("api/assets")]
public class AssetsController : WorkspaceApiController
{
    private readonly IAssetRepository _repo;
    private readonly AuditLogService _audit;
    /// <summary>
    /// Used only for the caller's email in audit entries; the same instance is also handed to the
    /// base class.
    /// </summary>
    private readonly WorkspaceContext _workspace;

    public AssetsController(
        IAssetRepository repo,
        AuditLogService audit,
        WorkspaceContext workspace) : base(workspace)
    {
        _repo = repo;
        _audit = audit;
        _workspace = workspace;
    }

    /// <summary>
    /// List all assets. Credentials are masked in listing.
    /// </summary>
    [HttpGet]
    public async Task<ActionResult<List<AssetDto>>> List()
    {
        // A non-null result from the base-class check is an error response and is returned as is;
        // otherwise workspaceId holds the id that scopes every repository call below.
        var error = RequireWorkspace(out var workspaceId);
        if (error is not null) return error;

        // Checked after the workspace, so a request failing both gets the workspace error.
        var roleError = RequireRole("Dev");
        if (roleError is not null) return roleError;

        var assets = await _repo.GetAllAsync(workspaceId);
        return Ok(assets.Select(ToDto).ToList());
    }

    /// <summary>
    /// Get all unique group names.
    /// </summary>
    [HttpGet("groups")]
    public async Task<ActionResult<List<string>>> Groups()
    {
        var error = RequireWorkspace(out var workspaceId);
        if (error is not null) return error;

        var roleError = RequireRole("Dev");
        if (roleError is not null) return roleError;

        var groups = await _repo.GetGroupsAsync(workspaceId);
        return Ok(groups);
    }

    /// <summary>
    /// Create a new asset.
    /// </summary>
    [HttpPost]
    public async Task<ActionResult<AssetDto>> Create([FromBody] SaveAssetRequest req)
    {
        var error = RequireWorkspace(out var workspaceId);
        if (error is not null) return error;

        var roleError = RequireRole("Dev");
        if (roleError is not null) return roleError;

        if (string.IsNullOrWhiteSpace(req.Name))
            return BadRequest(new { error = "Name is required." });

        // Name and group are trimmed and upper-cased, so " db key " becomes "DB KEY". A blank or
        // missing group falls back to "GLOBAL", and a null description is stored as an empty
        // string.
        var asset = new Asset
        {
            WorkspaceId = workspaceId,
            Name = req.Name.Trim().ToUpperInvariant(),
            Group = string.IsNullOrWhiteSpace(req.Group) ? "GLOBAL" : req.Group.Trim().ToUpperInvariant(),
            IsCredential = req.IsCredential,
            ValueProd = req.ValueProd,
            ValueStaging = req.ValueStaging,
            ValueDev = req.ValueDev,
            Description = req.Description ?? ""
        };

        await _repo.SaveAsync(asset);
        // The audit task is discarded rather than awaited, so the response does not wait for the
        // log write; the detail reads like "GLOBAL.DB KEY".
        _ = _audit.LogAsync(workspaceId, _workspace.UserEmail ?? "", "CREATE", "Asset", asset.Id,
            $"{asset.Group}.{asset.Name}");

        // The Location header points at the List route, and the body is the masked DTO of the
        // saved asset.
        return CreatedAtAction(nameof(List), ToDto(asset));
    }

    /// <summary>
    /// Update an existing asset.
    /// </summary>
    [HttpPut("{id}")]
    public async Task<ActionResult<AssetDto>> Update(string id, [FromBody] SaveAssetRequest req)
    {
        var error = RequireWorkspace(out var workspaceId);
        if (error is not null) return error;

        var roleError = RequireRole("Dev");
        if (roleError is not null) return roleError;

        // The workspace id is passed along with the id; a null result returns 404 before the
        // request body is validated.
        var existing = await _repo.GetByIdAsync(id, workspaceId);
        if (existing is null) return NotFound();

        if (string.IsNullOrWhiteSpace(req.Name))
            return BadRequest(new { error = "Name is required." });

        existing.Name = req.Name.Trim().ToUpperInvariant();
        existing.Group = string.IsNullOrWhiteSpace(req.Group) ? "GLOBAL" : req.Group.Trim().ToUpperInvariant();
        existing.IsCredential = req.IsCredential;
        existing.Description = req.Description ?? "";

        // A value is replaced only when the request field is non-empty, so a null or empty field
        // keeps the stored value and this endpoint cannot clear a value.
        if (!string.IsNullOrEmpty(req.ValueProd)) existing.ValueProd = req.ValueProd;
        if (!string.IsNullOrEmpty(req.ValueStaging)) existing.ValueStaging = req.ValueStaging;
        if (!string.IsNullOrEmpty(req.ValueDev)) existing.ValueDev = req.ValueDev;

        await _repo.SaveAsync(existing);
        _ = _audit.LogAsync(workspaceId, _workspace.UserEmail ?? "", "UPDATE", "Asset", existing.Id,
            $"{existing.Group}.{existing.Name}");

        return Ok(ToDto(existing));
    }

    /// <summary>
    /// Delete an asset.
    /// </summary>
    [HttpDelete("{id}")]
    public async Task<IActionResult> Delete(string id)
    {
        var error = RequireWorkspace(out var workspaceId);
        if (error is not null) return error;

        var roleError = RequireRole("Dev");
        if (roleError is not null) return roleError;

        var existing = await _repo.GetByIdAsync(id, workspaceId);
        if (existing is null) return NotFound();

        // The asset is fetched first so that a missing id returns 404 and its group and name are
        // still at hand for the audit entry after deletion.
        await _repo.DeleteAsync(id, workspaceId);
        _ = _audit.LogAsync(workspaceId, _workspace.UserEmail ?? "", "DELETE", "Asset", existing.Id,
            $"{existing.Group}.{existing.Name}");

        return NoContent();
    }

    /// <summary>
    /// Credential values are masked, but the three booleans are computed from the raw values, so a
    /// client can tell which environments are set without seeing them.
    /// </summary>
    private static AssetDto ToDto(Asset a) => new(
        a.Id, a.Name, a.Group, a.IsCredential,
        a.IsCredential ? Mask(a.ValueProd) : a.ValueProd,
        a.IsCredential ? Mask(a.ValueStaging) : a.ValueStaging,
        a.IsCredential ? Mask(a.ValueDev) : a.ValueDev,
        a.Description,
        !string.IsNullOrEmpty(a.ValueProd),
        !string.IsNullOrEmpty(a.ValueStaging),
        !string.IsNullOrEmpty(a.ValueDev),
        a.CreatedAt, a.UpdatedAt);

    /// <summary>
    /// Any non-empty value becomes the same eight bullets whatever its length, and a null or empty
    /// value becomes an empty string.
    /// </summary>
    private static string Mask(string v) => string.IsNullOrEmpty(v) ? "" : "••••••••";
}
