namespace TalvaTor.Shared.Models;

/// <summary>What a trigger item starts: a single bot or a queue.</summary>
public enum TriggerItemType
{
    Bot,
    Queue,
}
