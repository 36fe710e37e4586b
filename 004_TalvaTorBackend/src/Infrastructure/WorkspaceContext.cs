using System.Security.Claims;

namespace TalvaTor.Backend.Infrastructure;

/// <summary>
/// Per-request view of the signed-in user and the workspace of their token.
/// Filled by the middleware in Program.cs after authentication; the role is then replaced by the
/// member's current role from the database.
/// </summary>
public class WorkspaceContext
{
    public string? WorkspaceId { get; private set; }
    public string? UserEmail { get; private set; }
    public string Role { get; private set; } = "";

    /// <summary>Reads the claims of the validated user; an anonymous request leaves everything empty.</summary>
    public void SetFrom(HttpContext ctx)
    {
        var user = ctx.User;
        if (user.Identity?.IsAuthenticated != true) return;
        WorkspaceId = user.FindFirstValue("workspace_id");
        UserEmail   = user.FindFirstValue(ClaimTypes.Email) ?? user.FindFirstValue("email");
        Role        = user.FindFirstValue("role") ?? "";
    }

    public void SetRole(string role) => Role = role;
}
