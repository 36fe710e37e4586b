/*
 * Carries user preferences for bot output, AI provider, SMTP email and artifact storage between
 * client and server. The returned record reports secrets only as presence booleans, while the save
 * request accepts nullable plaintext secrets, and the test-email request carries its own SMTP
 * settings.
 */
namespace TalvaTor.Backend.Dtos;

using System.Text.Json.Serialization;

/// <summary>Senhas retornam só como booleano (nunca plaintext).</summary>
public record PreferencesDto(
    string BotOutputFolder,
    string DefaultAiProvider,
    string Language,
    int FindRetries,
    string DefaultWebhookUrl,
    string EmailSmtpHost,
    int EmailSmtpPort,
    string EmailSmtpUser,
    bool HasEmailSmtpPassword,
    bool EmailUseTls,
    string DefaultArtifactBackend,
    string FilesystemRoot,
    string S3Endpoint,
    string S3Bucket,
    string S3AccessKey,
    bool HasS3SecretKey
);

/// <summary>
/// The properties are settable and have initializers, so any field missing from a deserialized body
/// keeps the default shown here.
/// </summary>
public class SavePreferencesRequest
{
    public string BotOutputFolder { get; set; } = "";
    public string DefaultAiProvider { get; set; } = "OpenAI";
    public string Language { get; set; } = "pt-BR";
    public int FindRetries { get; set; } = 2;
    public string DefaultWebhookUrl { get; set; } = "";
    public string EmailSmtpHost { get; set; } = "";
    public int EmailSmtpPort { get; set; } = 587;
    public string EmailSmtpUser { get; set; } = "";
    /// <summary>
    /// Unlike the other strings, this has no default, so an omitted password stays null instead of
    /// becoming empty.
    /// </summary>
    public string? EmailSmtpPassword { get; set; }
    public bool EmailUseTls { get; set; } = true;

    public string DefaultArtifactBackend { get; set; } = "Filesystem";
    public string FilesystemRoot { get; set; } = "";
    public string S3Endpoint { get; set; } = "";
    public string S3Bucket { get; set; } = "";
    public string S3AccessKey { get; set; } = "";
    public string? S3SecretKey { get; set; }
}

public class TestEmailRequest
{
    public string SmtpHost { get; set; } = "";
    public int SmtpPort { get; set; } = 587;
    public string SmtpUser { get; set; } = "";
    public string? SmtpPassword { get; set; }
    public bool UseTls { get; set; } = true;
}
