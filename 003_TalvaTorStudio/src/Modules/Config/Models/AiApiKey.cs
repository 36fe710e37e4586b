namespace TalvaTor.Studio.Modules.Config.Models;

/// <summary>
/// Id and CreatedAt are filled at construction; deserialization overwrites them with the stored
/// values.
/// </summary>
public class AiApiKey
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Provider { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    /// <summary>AES-encrypted API key value. Never stored in plain text.</summary>
    public string EncryptedKey { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
