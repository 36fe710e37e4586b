/*
 * Holds one recording: a short id taken from the first 8 hex characters of a new GUID, the app
 * name, the platform, the captured interactions in order and the UTC recording time.
 */
using System.Text.Json.Serialization;

namespace TalvaTor.Studio.Modules.DesktopRecorder.Models;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum DesktopPlatform { Windows, Linux }

public class DesktopSession
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public string AppName { get; set; } = string.Empty;
    public DesktopPlatform Platform { get; set; } = DesktopPlatform.Linux;
    public List<DesktopInteraction> Interactions { get; set; } = new();
    public DateTime RecordedAt { get; set; } = DateTime.UtcNow;
}
