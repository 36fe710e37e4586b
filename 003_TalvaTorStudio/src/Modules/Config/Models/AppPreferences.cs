namespace TalvaTor.Studio.Modules.Config.Models;

/// <summary>
/// Defaults apply to any property absent from preferences.json when it is deserialized.
/// </summary>
public class AppPreferences
{
    /// <summary>
    /// Resolved from the user profile of the account that first creates the object.
    /// </summary>
    public string BotOutputFolder { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "norderen-bots");

    public string DefaultAiProvider { get; set; } = "OpenAI";

    /// <summary>BCP-47 language tag. Default "pt-BR".</summary>
    public string Language { get; set; } = "pt-BR";

    /// <summary>How many retry attempts to use when an element cannot be found. Default 2.</summary>
    public int FindRetries { get; set; } = 2;

    /// <summary>Global webhook / n8n URL used by all bots. Per-bot URL takes priority when set.</summary>
    public string DefaultWebhookUrl { get; set; } = string.Empty;

    // ── Email (SMTP) ──────────────────────────────────────────────────────────

    public string EmailSmtpHost     { get; set; } = string.Empty;
    /// <summary>
    /// 587 is the usual SMTP submission port, paired with EmailUseTls defaulting to true.
    /// </summary>
    public int    EmailSmtpPort     { get; set; } = 587;
    public string EmailSmtpUser     { get; set; } = string.Empty;
    /// <summary>
    /// Written as plain JSON with the rest of the preferences.
    /// </summary>
    public string EmailSmtpPassword { get; set; } = string.Empty;
    public bool   EmailUseTls       { get; set; } = true;

    // ── Database ──────────────────────────────────────────────────────────────

    public string PostgresConnectionString { get; set; } = string.Empty;

    /// <summary>ID of the last open workspace.</summary>
    public string LastWorkspaceId { get; set; } = string.Empty;

    /// <summary>
    /// Per-dataset Playbook MRU history — used flow names per state machine.
    /// Key: dataset name; Value: ordered list of flow names.
    /// </summary>
    public Dictionary<string, List<string>> PlaybookMruPerDataset { get; set; } = [];
}
