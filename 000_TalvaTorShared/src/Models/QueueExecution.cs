namespace TalvaTor.Shared.Models;

/// <summary>
/// One run of a queue (one row of queue_executions), with the position of the item being run.
/// Status is the stored text ("Running" is the DB default).
/// </summary>
public class QueueExecution
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string WorkspaceId { get; set; } = "";
    public string QueueId { get; set; } = "";
    public string QueueName { get; set; } = "";
    public string Status { get; set; } = "Running";
    public DateTime StartedAt { get; set; } = DateTime.UtcNow;
    public DateTime? FinishedAt { get; set; }
    public int TotalItems { get; set; }
    public int CompletedItems { get; set; }
    public int FailedItems { get; set; }
    public int SkippedItems { get; set; }
    public string? TriggeredBy { get; set; }
    public int NextItemOrder { get; set; } = 1;
    public int CurrentAttempt { get; set; } = 1;
    /// <summary>Jobs of Continue (parallel) items still running.</summary>
    public int PendingAsyncJobs { get; set; }
    /// <summary>Set when the queue runs as a node of a workflow.</summary>
    public string? WorkflowExecutionId { get; set; }
    public string? WorkflowNodeId { get; set; }
}
