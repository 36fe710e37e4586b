namespace TalvaTor.Backend.Dtos;

// ── Trigger DTOs ──

public record SaveTriggerRequest(
    string TriggerType, bool IsEnabled, bool IsOneShot,
    string? CronExpression, string? CronTimeZone,
    string? WatchFolder, string? FileFilter,
    // Email parameters
    string? EmailHost, int? EmailPort, bool? EmailUseSsl,
    string? EmailUser, string? EmailPassword, int? EmailPollMinutes,
    string? EmailFilterFrom, string? EmailFilterSubject, string? EmailFilterBody,
    bool? EmailFilterHasAttachment, string? EmailFilterAttachmentExt,
    bool? EmailMarkAsRead, string? EmailMoveToFolder,
    // Hotkey parameters
    string? HotkeyKey1, string? HotkeyKey2, string? HotkeyKey3,
    // Process parameters
    string? ProcessName, string? WindowTitle, string? ProcessEvent,
    // Idle parameters
    int? IdleMinutes,
    List<SaveTriggerItemRequest> Items, string? AssetEnvironment = null);
