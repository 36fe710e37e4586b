namespace TalvaTor.Shared.Models;

/// <summary>An ordered list of bots/workflows run one after another (one row of queues).</summary>
public class BotQueue
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string WorkspaceId { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public bool IsEnabled { get; set; } = true;
    public AssetEnvironment AssetEnvironment { get; set; } = AssetEnvironment.Dev;
    public List<QueueItem> Items { get; set; } = new();
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
