using System.Text.Json.Serialization;

namespace TalvaTor.Studio.Modules.DesktopRecorder.Models;

/// <summary>How a recorded window title should be matched at replay time.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum WindowTitleMatchMode
{
    Contains,

    BeforeDash,

    Regex,

    /// <summary>
    /// Exact requires the whole title to match; Contains tolerates changing suffixes.
    /// </summary>
    Exact,

    /// <summary>Any non-exact match; what the step editor writes back when exact matching is off.</summary>
    Matches,
}

/// <summary>
/// One recorded step; property names match the script's snake_case keys via the recorder's naming
/// policy.
/// </summary>
public class DesktopInteraction
{
    public string Type { get; set; } = string.Empty;
    public string? Value { get; set; }
    public string? ActionLabel { get; set; }
    public long Timestamp { get; set; }
    public int DelayMs { get; set; }

    // Window context
    public string? WindowTitle { get; set; }
    public string? WindowClass { get; set; }
    /// <summary>
    /// Held as text because UIA handles are numeric while xdotool window ids come from parsed
    /// output.
    /// </summary>
    public string? WindowHandle { get; set; }

    // Control context (Windows UIA)
    public string? AutomationId { get; set; }
    public string? ControlName { get; set; }
    public string? ControlRole { get; set; }

    // Coordinates — window-relative and screen
    public int? WindowRelX { get; set; }
    public int? WindowRelY { get; set; }
    public int? ScreenX { get; set; }
    public int? ScreenY { get; set; }

    // For image-match anchor tier
    public string? ElementScreenshotPath { get; set; }

    // Bounding rect
    public int? BoundingX { get; set; }
    public int? BoundingY { get; set; }
    public int? BoundingW { get; set; }
    public int? BoundingH { get; set; }

    // Anchor tier used for this interaction
    public DesktopAnchorTier SelectedTier { get; set; } = DesktopAnchorTier.Window;

    // How the recorded window title should be interpreted at replay time
    public WindowTitleMatchMode TitleMatchMode { get; set; } = WindowTitleMatchMode.Contains;

    /// <summary>Key names for hotkey interactions.</summary>
    public List<string> Keys { get; set; } = new();

    /// <summary>
    /// Falls back from label to control name, then window title, then "click (x,y)", then the bare
    /// type.
    /// </summary>
    public string DisplayLabel => ActionLabel
        ?? (ControlName ?? WindowTitle ?? (ScreenX.HasValue ? $"{Type} ({ScreenX},{ScreenY})" : Type));
}
