namespace TalvaTor.Shared.Models;

/// <summary>
/// One step of a <see cref="BotQueue"/> (one row of queue_items). Bot fields are used when
/// <see cref="ItemType"/> is Bot, workflow fields when it is Workflow.
/// </summary>
public class QueueItem
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string QueueId { get; set; } = "";
    public QueueItemType ItemType { get; set; } = QueueItemType.Bot;
    public string BotId { get; set; } = "";
    public string BotName { get; set; } = "";
    public string BotFilePath { get; set; } = "";
    public string WorkflowId { get; set; } = "";
    public string WorkflowName { get; set; } = "";
    public string RunnerId { get; set; } = "";
    /// <summary>Null means no group: the item runs on <see cref="RunnerId"/>.</summary>
    public string? RunnerGroupId { get; set; }
    public string RunnerName { get; set; } = "";
    public int Order { get; set; }
    public int RetryCount { get; set; }
    public QueueOnFailure OnFailure { get; set; } = QueueOnFailure.StopQueue;
    public int DelayAfterSeconds { get; set; }
}
