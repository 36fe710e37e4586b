namespace TalvaTor.Shared.Models;

/// <summary>A workflow (one row of workflows); <see cref="Content"/> is stored as JSON in content_json.</summary>
public class WorkflowDefinition
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string WorkspaceId { get; set; } = "";
    public string Name { get; set; } = "";
    public WorkflowContent Content { get; set; } = new();
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
