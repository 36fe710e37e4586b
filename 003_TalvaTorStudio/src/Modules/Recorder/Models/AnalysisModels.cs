/*
 * Serializable models for a recorded session with its start URL, its interactions and its data
 * sources, and for the saved map that bundles such a session with a bot configuration and an
 * optional analysis.
 */
using TalvaTor.Studio.Modules.Config.Models;
using System.Text.Json.Serialization;

namespace TalvaTor.Studio.Modules.Recorder.Models;

public class RecordedSession
{
    /// <summary>
    /// The id is the first 8 of the 32 hex digits of a new GUID.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public string Url { get; set; } = string.Empty;
    public List<RecordedInteraction> Interactions { get; set; } = new();
    public DateTime RecordedAt { get; set; } = DateTime.UtcNow;
    public List<DataSourceDefinition> DataSources { get; set; } = new();
    // Recorder-local only: interactions with Timestamp <= this were already replayed at session start, so the generator skips them. 0 = replay nothing.
    [JsonIgnore]
    public long ReplayCutoffTs { get; set; } = 0;
}

public class BotMap
{
    public string Version { get; set; } = "1.0";
    public string BotConfigId { get; set; } = string.Empty;
    public DateTime SavedAt { get; set; } = DateTime.UtcNow;
    public RecordedSession Session { get; set; } = new();
    public BotConfig Config { get; set; } = new();
    /// <summary>
    /// Defaults to null, so readers of a map must handle one that has no analysis.
    /// </summary>
    public SessionAnalysis? Analysis { get; set; } = null;
}
