namespace TalvaTor.Shared.Models;

/// <summary>A named pool of runners; a job sent to a group is claimed by whichever member polls first.</summary>
public class RunnerGroup
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string WorkspaceId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
