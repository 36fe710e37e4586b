using TalvaTor.Backend.Infrastructure;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace TalvaTor.Backend.Controllers;

[Authorize]
[ApiController]
public abstract class WorkspaceApiController : ControllerBase
{
    private readonly WorkspaceContext _workspace;

    protected WorkspaceApiController(WorkspaceContext workspace) => _workspace = workspace;

    /// <summary>
    /// Asserts the current user belongs to a workspace.
    /// Returns a 400 ActionResult to return, or null when everything is OK.
    /// </summary>
    protected ActionResult? RequireWorkspace(out string workspaceId)
    {
        // A null workspace id becomes an empty string so callers always receive a non-null value.
        workspaceId = _workspace.WorkspaceId ?? "";
        if (string.IsNullOrWhiteSpace(workspaceId))
            return BadRequest(new { error = "Workspace not identified. Please log in and select a workspace." });
        return null;
    }

    /// <summary>
    /// Roles form a strict ladder; any role not listed maps to 0, which fails every RequireRole
    /// check.
    /// </summary>
    protected static int RoleLevel(string role) => role switch
    {
        "Monitor" => 1,
        "Runner"  => 2,
        "Dev"     => 3,
        "Admin"   => 4,
        "Owner"   => 5,
        _         => 0
    };

    /// <summary>
    /// Asserts the current user has at least the given role level.
    /// Returns a 403 ActionResult to return, or null when authorised.
    /// </summary>
    protected ActionResult? RequireRole(string minRole)
    {
        // Role names are compared exactly and case-sensitively; for example "Admin" (4) passes
        // RequireRole("Dev") (3).
        if (RoleLevel(_workspace.Role) >= RoleLevel(minRole)) return null;
        return Forbid();
    }
}
