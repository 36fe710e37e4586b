/*
 * Mutable request class describing one queue entry; string properties start as empty text rather
 * than null, except RunnerGroupId.
 */
namespace TalvaTor.Backend.Dtos;
public class SaveQueueItemRequest
{
    public string? RunnerGroupId { get; set; }

    /// <summary>
    /// Defaults to "Bot"; this class accepts any string here.
    /// </summary>
    public string ItemType { get; set; } = "Bot";
    public string BotId { get; set; } = "";
    public string BotName { get; set; } = "";
    public string BotFilePath { get; set; } = "";
    public string WorkflowId { get; set; } = "";
    public string WorkflowName { get; set; } = "";
    public string RunnerId { get; set; } = "";
    public string RunnerName { get; set; } = "";
    public int Order { get; set; }
    /// <summary>
    /// Defaults to "StopQueue"; this class accepts any other string as well.
    /// </summary>
    public string OnFailure { get; set; } = "StopQueue";
    /// <summary>
    /// Both this and DelayAfterSeconds default to zero; nothing in this class limits their range.
    /// </summary>
    public int RetryCount { get; set; } = 0;
    public int DelayAfterSeconds { get; set; } = 0;
}
