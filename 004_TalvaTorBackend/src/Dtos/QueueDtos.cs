/*
 * Queue records: a queue holds a list of items, and each item names a bot or workflow plus a
 * runner. AssetEnvironment defaults to "Dev" when omitted.
 */
namespace TalvaTor.Backend.Dtos;

// ── Queues ────────────────────────────────────────────────────────────────────

public record QueueDto(string Id, string Name, string Description, bool IsEnabled,
    List<QueueItemDto> Items, DateTime CreatedAt, string AssetEnvironment = "Dev");

/// <summary>
/// The target and runner references are nullable, and this record puts no range checks on its
/// numeric settings.
/// </summary>
public record QueueItemDto(
    string Id,
    string ItemType,
    string? BotId,
    string? BotName,
    string? BotFilePath,
    string? WorkflowId,
    string? WorkflowName,
    string? RunnerId,
    string? RunnerGroupId,
    string? RunnerName,
    int Order,
    int RetryCount,
    string OnFailure,
    int DelayAfterSeconds
);
