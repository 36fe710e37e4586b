namespace TalvaTor.Shared.Models;

/// <summary>
/// One bot or queue a trigger starts (one row of trigger_bots), run in <see cref="Order"/>.
/// A null RunnerGroupId means the item runs on <see cref="RunnerId"/>.
/// </summary>
public class TriggerItem
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public TriggerItemType ItemType { get; set; }
    public string BotId { get; set; } = "";
    public string BotName { get; set; } = "";
    public string BotFilePath { get; set; } = "";
    public string QueueId { get; set; } = "";
    public string QueueName { get; set; } = "";
    public string RunnerId { get; set; } = "";
    public string? RunnerGroupId { get; set; }
    public string RunnerName { get; set; } = "";
    public int Order { get; set; }
}
