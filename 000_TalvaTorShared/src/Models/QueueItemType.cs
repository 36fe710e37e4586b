namespace TalvaTor.Shared.Models;

/// <summary>What a queue item runs: a bot or a workflow. Stored by name (DB default "Bot").</summary>
public enum QueueItemType
{
    Bot,
    Workflow,
}
