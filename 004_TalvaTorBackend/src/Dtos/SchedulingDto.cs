/*
 * Request records for saving a trigger item and toggling a trigger's enabled flag, plus a mapper
 * that renders a Trigger as a one-line summary chosen by its TriggerType.
 */
using TalvaTor.Shared.Models;

namespace TalvaTor.Backend.Dtos;

public record SaveTriggerItemRequest(
    string ItemType,
    string? BotId, string? BotName, string? BotFilePath,
    string? QueueId, string? QueueName,
    string? RunnerId, string? RunnerGroupId, string? RunnerName,
    int Order);

public record SetTriggerEnabledRequest(bool Enabled);

/// <summary>
/// Webhook summaries show at most the token's last six characters: a 10-character token gives
/// "Webhook: …" plus its final six, and a 3-character token shows all three. Null or empty tokens
/// are caught first, and unlisted types show the enum name.
/// </summary>
public static class TriggerDtoMapper
{
    /// <summary>Human-readable summary of a trigger's configuration.</summary>
    public static string Summary(Trigger t) => t.TriggerType switch
    {
        TriggerType.Cron => string.IsNullOrWhiteSpace(t.CronExpression)
            ? "Cron (no expression)" : "Cron: " + t.CronExpression,
        TriggerType.Email => "Email: " + (t.EmailUser ?? "—"),
        TriggerType.Hotkey => "Hotkey: " + t.HotkeyKey1,
        TriggerType.Process => "Process: " + t.ProcessName,
        TriggerType.Idle => $"Idle: {t.IdleMinutes} min",
        TriggerType.Manual => "Manual",
        TriggerType.FileWatch => "FileWatch: " + (t.WatchFolder ?? "—"),
        TriggerType.Webhook => string.IsNullOrEmpty(t.WebhookToken)
            ? "Webhook (no token)"
            : "Webhook: …" + t.WebhookToken[^Math.Min(6, t.WebhookToken.Length)..],
        _ => t.TriggerType.ToString(),
    };
}
