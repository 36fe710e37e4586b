namespace TalvaTor.Shared.Models;

/// <summary>A run waiting to be dispatched (one row of pending_executions); higher Priority first.</summary>
public class PendingExecution
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string WorkspaceId { get; set; } = "";
    public string TargetType { get; set; } = "";
    public string TargetId { get; set; } = "";
    public string TargetName { get; set; } = "";
    public string? BotFilePath { get; set; }
    public int Priority { get; set; }
    public DateTime EnqueuedAt { get; set; } = DateTime.UtcNow;
    public string? RequestedBy { get; set; }
}
