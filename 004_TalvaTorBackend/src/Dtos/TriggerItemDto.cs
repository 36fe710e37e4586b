using System.ComponentModel.DataAnnotations;

namespace TalvaTor.Backend.Dtos;

// ==================== DTOs ====================

public record TriggerItemDto(
    string Id,
    string ItemType,
    string? BotId,
    string? BotName,
    string? BotFilePath,
    string? QueueId,
    string? QueueName,
    string? RunnerId,
    string? RunnerGroupId,
    string? RunnerName,
    int Order);
