namespace TalvaTor.Backend.Dtos;

/// <summary>
/// A trigger as the web's Triggers page reads it. The webhook token is sent only to editors;
/// <see cref="WebhookTokenRestricted"/> tells the page that it was withheld.
/// </summary>
public record TriggerDto(
    string  Id,
    string  TriggerType,
    bool    IsEnabled,
    bool    IsOneShot,
    string? CronExpression,
    string? CronTimeZone,
    string? WatchFolder,
    string? FileFilter,
    string? WebhookToken,
    bool    WebhookTokenRestricted,
    string? EmailHost,
    int     EmailPort,
    bool    EmailUseSsl,
    string? EmailUser,
    int     EmailPollMinutes,
    string? EmailFilterFrom,
    string? EmailFilterSubject,
    string? EmailFilterBody,
    bool    EmailFilterHasAttachment,
    string? EmailFilterAttachmentExt,
    bool    EmailMarkAsRead,
    string? EmailMoveToFolder,
    string? HotkeyKey1,
    string? HotkeyKey2,
    string? HotkeyKey3,
    string? ProcessName,
    string? WindowTitle,
    string? ProcessEvent,
    int     IdleMinutes,
    string? Summary,
    List<TriggerItemDto> Items,
    DateTime CreatedAt,
    string? AssetEnvironment = "Dev");
