namespace TalvaTor.Shared.Models;

/// <summary>
/// A bot of a workspace (one row of bots). A new instance gets a fresh id, so a bot built with
/// an object initialiser can be saved as is.
/// </summary>
public class Bot
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string WorkspaceId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
    public string BotFilePath { get; set; } = "";
    public string SourceType { get; set; } = "";
    public BotOrigin Origin { get; set; }
    public ArtifactBackend ArtifactBackend { get; set; }
    public string ArtifactPath { get; set; } = "";
    public int ArtifactVersion { get; set; } = 1;
    public string RunnerId { get; set; } = "";
    /// <summary>Null means the bot is not bound to a runner group.</summary>
    public string? RunnerGroupId { get; set; }
    public string SessionId { get; set; } = "";
    /// <summary>JSON of <see cref="BotNotifications"/>; "" (the DB default) means none set.</summary>
    public string NotificationsJson { get; set; } = "";
    /// <summary>SHA-256 (lowercase hex) of the script last seen; "" when never checked.</summary>
    public string LastKnownHash { get; set; } = "";
    public bool StrictModeEnabled { get; set; }
    public DateTime? LastVerifiedAt { get; set; }
    public double? TimeSavedOverrideSeconds { get; set; }
    public BotAutomationKind AutomationKind { get; set; }
    public bool AiErrorAnalysisEnabled { get; set; }
    public string? AiErrorAnalysisKeyId { get; set; }
    public bool IsRemoved { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
