namespace TalvaTor.Shared.Models;

/// <summary>A workspace and its owner (one row of workspaces).</summary>
public class Workspace
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string OwnerEmail { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
