/*
 * One local trigger's type, enabled flag, up to three hotkey keys, and process, idle and
 * folder-watch settings.
 */
namespace TalvaTor.Backend.Dtos;

public record RunnerLocalTriggerResponse(
    string Id,
    string TriggerType,
    bool IsEnabled,
    string? HotkeyKey1,
    string? HotkeyKey2,
    string? HotkeyKey3,
    string? ProcessName,
    string? WindowTitle,
    string? ProcessEvent,
    int IdleMinutes,
    string? WatchFolder,
    string? FileFilter
);
