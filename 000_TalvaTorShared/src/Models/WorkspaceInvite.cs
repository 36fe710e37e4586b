namespace TalvaTor.Shared.Models;

/// <summary>
/// An invitation to join a workspace with a role, redeemed by its token (one row of
/// workspace_invites, plus the workspace name).
/// </summary>
public class WorkspaceInvite
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string WorkspaceId { get; set; } = "";
    public string WorkspaceName { get; set; } = "";
    public string Email { get; set; } = "";
    public string Role { get; set; } = "Dev";
    public string InvitedBy { get; set; } = "";
    public string Token { get; set; } = "";
    public DateTime ExpiresAt { get; set; }
    public DateTime? UsedAt { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Compared in UTC: ExpiresAt read back with DateTime.Parse is local time, so it is converted
    /// first (a UTC value is left as is).
    /// </summary>
    public bool IsExpired => ExpiresAt.ToUniversalTime() <= DateTime.UtcNow;

    public bool IsUsed => UsedAt.HasValue;
}
