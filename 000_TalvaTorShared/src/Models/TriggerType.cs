namespace TalvaTor.Shared.Models;

/// <summary>
/// Kind of trigger, stored by name in triggers.trigger_type and used as the same text by the web
/// and the runner. Hotkey, Process, Idle and FileWatch are watched by the runner itself.
/// </summary>
public enum TriggerType
{
    Cron,
    FileWatch,
    Webhook,
    Email,
    Hotkey,
    Process,
    Idle,
    Manual,
}
