namespace TalvaTor.Shared.Models;

/// <summary>A local user account, keyed by e-mail (one row of users).</summary>
public class User
{
    public string Email { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
