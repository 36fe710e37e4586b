namespace TalvaTor.Backend.Services.Bots;

/// <summary>
/// Snapshot of a bot's content at a specific version.
/// </summary>
public class BotVersion
{
    /// <summary>
    /// A new id is generated per instance; the repository does not read it back when saving.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string BotId { get; set; } = "";
    public string WorkspaceId { get; set; } = "";
    public int Version { get; set; }
    public string Content { get; set; } = "";
    public string? SessionContent { get; set; }
    public DateTime SavedAt { get; set; } = DateTime.UtcNow;
    public string? Hash { get; set; }
}
