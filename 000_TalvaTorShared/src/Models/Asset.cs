namespace TalvaTor.Shared.Models;

/// <summary>
/// A named value (or credential) with one value per <see cref="AssetEnvironment"/>. An empty
/// BotId is a workspace asset; otherwise it is private to that bot.
/// </summary>
public class Asset
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string WorkspaceId { get; set; } = "";
    public string BotId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Group { get; set; } = "GLOBAL";
    public bool IsCredential { get; set; }
    public string ValueProd { get; set; } = "";
    public string ValueStaging { get; set; } = "";
    public string ValueDev { get; set; } = "";
    public string Description { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
