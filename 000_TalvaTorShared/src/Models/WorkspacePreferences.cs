namespace TalvaTor.Shared.Models;

/// <summary>
/// Settings of a workspace (one row of workspace_preferences). The defaults are the column
/// defaults, so a new instance is what a workspace starts with. Secrets are plain text in memory;
/// the repository stores them encrypted.
/// </summary>
public class WorkspacePreferences
{
    public string WorkspaceId { get; set; } = "";
    public string BotOutputFolder { get; set; } = "";
    public string DefaultAiProvider { get; set; } = "OpenAI";
    public string Language { get; set; } = "pt-BR";
    public int FindRetries { get; set; } = 2;
    public string DefaultWebhookUrl { get; set; } = "";
    public string EmailSmtpHost { get; set; } = "";
    public int EmailSmtpPort { get; set; } = 587;
    public string EmailSmtpUser { get; set; } = "";
    public string EmailSmtpPassword { get; set; } = "";
    public bool EmailUseTls { get; set; } = true;
    /// <summary>Name of the <see cref="ArtifactBackend"/> new bots use.</summary>
    public string DefaultArtifactBackend { get; set; } = "Filesystem";
    public string FilesystemRoot { get; set; } = "";
    public string S3Endpoint { get; set; } = "";
    public string S3Bucket { get; set; } = "";
    public string S3AccessKey { get; set; } = "";
    public string S3SecretKey { get; set; } = "";
}
