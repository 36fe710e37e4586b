namespace TalvaTor.Shared.Models;

/// <summary>
/// Process event a Process trigger waits for, stored and sent as "Started"/"Stopped"
/// (DB default "Started").
/// </summary>
public enum ProcessTriggerEvent
{
    Started,
    Stopped,
}
