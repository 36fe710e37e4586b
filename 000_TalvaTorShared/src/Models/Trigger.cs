namespace TalvaTor.Shared.Models;

/// <summary>
/// A trigger and the settings of every trigger type (one row of triggers); only the fields of its
/// <see cref="TriggerType"/> are used. <see cref="Items"/> are the bots or queues it starts.
/// </summary>
public class Trigger
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string WorkspaceId { get; set; } = "";
    public TriggerType TriggerType { get; set; }
    public bool IsEnabled { get; set; } = true;
    /// <summary>A one-shot trigger is disabled after it fires once.</summary>
    public bool IsOneShot { get; set; }

    // Cron
    public string? CronExpression { get; set; }
    /// <summary>IANA time-zone id; null means UTC.</summary>
    public string? CronTimeZone { get; set; }

    // FileWatch
    public string? WatchFolder { get; set; }
    public string? FileFilter { get; set; }

    // Webhook
    public string? WebhookToken { get; set; }

    // Email (IMAP)
    public string? EmailHost { get; set; }
    public int EmailPort { get; set; } = 993;
    public bool EmailUseSsl { get; set; } = true;
    public string? EmailUser { get; set; }
    /// <summary>Plain text in memory; the repository stores it encrypted.</summary>
    public string? EmailPassword { get; set; }
    public int EmailPollMinutes { get; set; } = 5;
    public string? EmailFilterFrom { get; set; }
    public string? EmailFilterSubject { get; set; }
    public string? EmailFilterBody { get; set; }
    public bool EmailFilterHasAttachment { get; set; }
    public string? EmailFilterAttachmentExt { get; set; }
    public bool EmailMarkAsRead { get; set; } = true;
    public string? EmailMoveToFolder { get; set; }

    public DateTime? LastFiredAt { get; set; }

    // Hotkey (SharpHook key names such as "VcLeftControl")
    public string? HotkeyKey1 { get; set; }
    public string? HotkeyKey2 { get; set; }
    public string? HotkeyKey3 { get; set; }

    // Process
    public string? ProcessName { get; set; }
    public string? WindowTitle { get; set; }
    public ProcessTriggerEvent ProcessEvent { get; set; } = ProcessTriggerEvent.Started;

    // Idle
    public int IdleMinutes { get; set; } = 15;

    public AssetEnvironment AssetEnvironment { get; set; } = AssetEnvironment.Dev;
    public List<TriggerItem> Items { get; set; } = new();
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
